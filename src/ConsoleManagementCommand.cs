/*
 * Handles a hidden command that turns the engine's console access on or off and sets or removes
 * the master password. InitializeCommand registers the options, and CanExecute rejects a console
 * value that is not boolean. OnExecute runs up to three independent steps in order: toggle, set
 * password, then remove password. Each step records its message in ConsoleResult, and any failure
 * goes through Exit and returns before the settings are saved. When every step passes, the
 * settings are saved and AddDefaultOptions writes ConsoleResult as structured output.
 */
using System;

using App.Resources;

using TorbeRo.Backup.CommandLine.Output;
using TorbeRo.Backup.Engine;
using TorbeRo.Base.CommandLine;

/// <summary>
/// Command to manage console commands
/// </summary>
public class ConsoleManagementCommand : CommandBase
{
    /// <summary>
    /// These option fields are created in InitializeCommand and stay null until it runs;
    /// passwordArg carries the current password, which must match the stored one before a change or
    /// removal.
    /// </summary>
    CommandOption consoleOnArg;
    CommandOption passwordArg;
    CommandOption newPasswordArg;
    CommandOption confirmPasswordArg;
    CommandOption removePasswordArg;

    /// <summary>
    /// Command parameter
    /// </summary>
    /// <returns></returns>
    public CommandOption CreateCommandWord()
    {
        CommandWord = new CommandOption(Localization.StringTable.CachedString739(), Localization.StringTable.CachedString740());
        CommandWord.SetVisible(false);
        return CommandWord;
    }

    /// <summary>
    /// The command has no help option
    /// </summary>
    protected override bool UsesMasterPasswordOption()
    {
        return false;
    }

    /// <summary>
    /// Command name
    /// </summary>
    protected override string GetCommandName()
    {
        return Localization.StringTable.CachedString741();
    }

    /// <summary>
    /// initialize parameters for command line
    /// </summary>
    protected override void InitializeCommand()
    {
        // Takes a boolean value; CanExecute checks it with IsBooleanValue before OnExecute reads
        // it with GetBoolValue.
        consoleOnArg = new CommandOption(Localization.StringTable.CachedString742(), Localization.StringTable.CachedString743(), Localization.StringTable.BooleanValueHint());
        consoleOnArg.GetAliases().Add(Localization.StringTable.AllowConsoleAlias());
        base.GetOutputWriter().Add(consoleOnArg);

        passwordArg = new CommandOption(Localization.StringTable.CachedString744(), Localization.StringTable.CachedString745());
        passwordArg.GetAliases().Add(Localization.StringTable.CachedString588());
        // The current, new and confirm password options are set as masked; the removal switch is
        // not.
        passwordArg.SetMasked(true);
        base.GetOutputWriter().Add(passwordArg);

        newPasswordArg = new CommandOption(Localization.StringTable.PasswordOptionShortName(), Localization.StringTable.CachedString746());
        newPasswordArg.GetAliases().Add(Localization.StringTable.PasswordOptionLongName());
        newPasswordArg.SetMasked(true);
        base.GetOutputWriter().Add(newPasswordArg);

        confirmPasswordArg = new CommandOption(Localization.StringTable.CachedString747(), Localization.StringTable.CachedString748());
        confirmPasswordArg.GetAliases().Add(Localization.StringTable.TargetOptionName());
        confirmPasswordArg.SetMasked(true);
        base.GetOutputWriter().Add(confirmPasswordArg);

        removePasswordArg = new CommandOption(Localization.StringTable.RemovePasswordOptionName(), Localization.StringTable.RemovePasswordOptionDescription());
        removePasswordArg.GetAliases().Add(Localization.StringTable.RemovePasswordOptionAlias());
        base.GetOutputWriter().Add(removePasswordArg);

        // The base defaults and base initialization run only after this command's own options are
        // added.
        base.AddDefaultOptions();
        base.InitializeCommand();
    }

    /// <summary>
    /// validate the console switch value
    /// </summary>
    protected override bool CanExecute()
    {
        if (!base.CanExecute())
        {
            return false;
        }

        if (!consoleOnArg.IsBooleanValue())
        {
            MessageLog.WriteError(Localization.StringTable.InvalidBooleanValueMessage(), new string[] { consoleOnArg.Value });
            return false;
        }
        return true;
    }

    /// <summary>
    /// execute the command
    /// </summary>
    protected override void OnExecute()
    {
        // The whole toggle is skipped when the switch is absent, leaving AllowConsole unchanged.
        if (consoleOnArg.IsSpecified())
        {
            bool allowConsole = consoleOnArg.GetBoolValue();
            try
            {
                // The default message reports the current state: for example, with AllowConsole
                // already true and true requested, it is the state message plus the on suffix.
                // Only an actual change replaces it with the enabled or disabled message.
                string consoleOnStr = Localization.StringTable.ConsoleStateMessage() + (allowConsole ? Localization.StringTable.ConsoleOnSuffix() : Localization.StringTable.ConsoleOffSuffix());
                if (EngineSettings.Instance.AllowConsole != allowConsole)
                {
                    EngineSettings.Instance.AllowConsole = allowConsole;
                    consoleOnStr = allowConsole ? Localization.StringTable.ConsoleEnabledMessage() : Localization.StringTable.ConsoleDisabledMessage();
                }
                WriteMessage(consoleOnStr);
                ConsoleResult.Messages.Add(consoleOnStr);
            }
            catch (Exception ex)
            {
                // Returning here skips both password steps, the save and the structured result.
                Exit(Localization.StringTable.ConsoleToggleError(), ex.Message);
                return;
            }
        }

        // set new password
        if (newPasswordArg.IsSpecified() && confirmPasswordArg.IsSpecified())
        {
            // This step runs only when both the new and confirm values are given; with just one of
            // them it is skipped without a message. Differing values end the command with the
            // mismatch message.
            if (newPasswordArg.Value == confirmPasswordArg.Value)
            {
                try
                {
                    // A current password is demanded only when one is already stored; when the
                    // stored value is empty, any new password is accepted.
                    if (!String.IsNullOrEmpty(EngineSettings.Instance.MasterPassword))
                    {
                        if (!passwordArg.IsSpecified())
                        {
                            Exit(Localization.StringTable.PasswordRequiredForChange(), string.Empty);
                            return;
                        }
                        // The supplied password is checked by trying to decrypt the stored value,
                        // and a null result means the attempt failed.
                        if (DecryptWithoutValidation(passwordArg.Value, EngineSettings.Instance.MasterPassword) == null)
                        {
                            Exit(Localization.StringTable.InvalidPasswordMessage(), string.Empty);
                            return;
                        }
                    }

                    // The stored value is a fresh random GUID string encrypted with the new
                    // password, so later checks only need decryption to succeed, not a known
                    // plaintext.
                    string encryptedMasterPass = TorbeRo.Client.Options.Settings.Encrypt(Guid.NewGuid().ToString(), newPasswordArg.Value);
                    EngineSettings.Instance.MasterPassword = encryptedMasterPass;
                    // Both the settings and the engine state are given the same encrypted value.
                    EngineState.MasterPassword = encryptedMasterPass;
                    WriteMessage(Localization.StringTable.PasswordSetMessage());
                    ConsoleResult.Messages.Add(Localization.StringTable.PasswordSetMessage());
                }
                catch (Exception ex)
                {
                    Exit(Localization.StringTable.PasswordSetError(), ex.Message);
                    return;
                }
            }
            else
            {
                Exit(Localization.StringTable.PasswordMismatchMessage(), string.Empty);
                return;
            }
        }

        // remove encryption
        if (removePasswordArg.IsSpecified())
        {
            try
            {
                // As when setting a password, the current one is required only if a password is
                // already stored.
                if (!String.IsNullOrEmpty(EngineSettings.Instance.MasterPassword))
                {
                    if (!passwordArg.IsSpecified())
                    {
                        Exit(Localization.StringTable.PasswordRequiredForRemove(), string.Empty);
                        return;
                    }
                    if (DecryptWithoutValidation(passwordArg.Value, EngineSettings.Instance.MasterPassword) == null)
                    {
                        Exit(Localization.StringTable.InvalidPasswordMessage(), string.Empty);
                        return;
                    }
                }

                // Cleared in both the settings and the engine state, as setting a password does.
                EngineSettings.Instance.MasterPassword = String.Empty;
                EngineState.MasterPassword = String.Empty;
                WriteMessage(Localization.StringTable.PasswordRemovedMessage());
                ConsoleResult.Messages.Add(Localization.StringTable.PasswordRemovedMessage());
            }
            catch (Exception ex)
            {
                Exit(Localization.StringTable.PasswordRemoveError(), ex.Message);
                return;
            }
        }

        // Reached only when no step failed; the save also happens when no option was given.
        EngineSettings.Save(false);
        AddDefaultOptions();
    }

    /// <summary>
    /// Returns the decrypted text, or null when decryption throws, so callers test a wrong password
    /// with a null check instead of catching an exception.
    /// </summary>
    private static string DecryptWithoutValidation(string pass, string encText)
    {
        try
        {
            return JsonReader.DecryptByPassword(encText, pass);
        }
        catch
        {
            return null;
        }
    }

    private void Exit(string info, string details)
    {
        // The detail separator is added only for non-empty details; for example, string.Empty
        // gives just the info text plus the terminator.
        string message = info + Localization.StringTable.MessageTerminator() + (string.IsNullOrEmpty(details) ? string.Empty : Localization.StringTable.DetailSeparator() + details);
        WriteMessage(message);
        // The same text goes to the output and to the error log before the output is flushed; the
        // caller must still return on its own.
        MessageLog.WriteError(message, new string[0]);
        CommandBase.FlushOutput();
    }

    /// <summary>
    /// output management result
    /// </summary>
    public void AddDefaultOptions()
    {
        // Nothing is written unless structured output is on. Errors and warnings come from the
        // shared ErrorOutput, which must be an OutputObjectBase or the cast throws.
        if (CommandContext.IsStructuredOutput)
        {
            ConsoleResult.Result = GetResultMessage();
            ConsoleResult.Errors = ((OutputObjectBase)CommandContext.ErrorOutput).Errors;
            ConsoleResult.Warnings = ((OutputObjectBase)CommandContext.ErrorOutput).Warnings;
            CommandContext.OutputText = OutputFormatter<ConsoleManagementOutputObject>.GetString(ConsoleResult, CommandContext.IsJsonFormat);

            CommandOutput.ToOutputContentType(CommandContext.IsJsonFormat, OutputType.StdOut);
            CommandOutput.ToOutput(CommandContext.OutputText, CommandContext.IsJsonFormat, OutputType.StdOut);

            // ConsoleResult is cleared after writing so its messages are not written again on a
            // later call.
            ConsoleResult.Clear();
        }
    }

    /// <summary>
    /// Console management results
    /// </summary>
    public ConsoleManagementOutputObject ConsoleResult = new ConsoleManagementOutputObject();
}
