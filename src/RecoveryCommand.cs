/*
 * Creates recovery media through RecoveryEngine and reports each step. InitializeCommand registers
 * the options, and CanExecute checks the size and the driver folder. OnExecute refuses to run
 * unless AddDefaultOptions finds the current Windows user in the Administrator role. It then fills
 * RecoveryOutput and passes a request built from the options to RecoveryEngine.Create, with
 * OnCreateStep as the progress callback. Finally, GetCommandOption writes RecoveryOutput as
 * structured output.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Security.Principal;

using App.Resources;

using TorbeRo.Backup.CommandLine.Output;
using TorbeRo.Backup.Engine;
using TorbeRo.Base.CommandLine;

/// <summary>
/// Main recovery media command class
/// </summary>
class RecoveryCommand : CommandBase
{
    /// <summary>
    /// Main recovery command parameter var
    /// </summary>
    CommandOption destinationArg;
    /// <summary>
    /// The flag options allowTestModeArg, reinstallArg and forceArg are only tested with
    /// IsSpecified; sizeArg and sysDriveSizeArg fall back to 0 and an empty string when not given.
    /// </summary>
    CommandOption allowTestModeArg;
    CommandOption passwordArg;
    CommandOption reinstallArg;
    CommandOption sizeArg;
    CommandOption sysDriveSizeArg;
    CommandOption driverFolderArg;
    CommandOption forceArg;

    /// <returns></returns>
    public CommandOption CreateCommandWord()
    {
        CommandWord = new CommandOption(Localization.StringTable.CachedString697(), Localization.StringTable.CachedString698() + Environment.NewLine);
        return CommandWord;
    }

    /// <summary>
    /// Check if current user is admin
    /// </summary>
    /// <returns></returns>
    public bool AddDefaultOptions()
    {
        // Returns whether the current Windows identity is in the built-in Administrator role;
        // OnExecute calls this first and stops when it is false.
        var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Command name
    /// </summary>
    protected override string GetCommandName()
    {
        return Localization.StringTable.CachedString678();
    }

    /// <summary>
    /// Add command options and parameters here
    /// </summary>
    protected override void InitializeCommand()
    {
        destinationArg = new CommandOption(Localization.StringTable.DestinationOptionName(), Localization.StringTable.CachedString703());
        destinationArg.GetAliases().Add(Localization.StringTable.CachedString687());
        base.GetOutputWriter().Add(destinationArg);

        allowTestModeArg = new CommandOption(Localization.StringTable.CachedString704(), Localization.StringTable.CachedString705(), true);
        base.GetOutputWriter().Add(allowTestModeArg);

        passwordArg = new CommandOption(Localization.StringTable.PasswordOptionLongName(), Localization.StringTable.CachedString706());
        passwordArg.GetAliases().Add(Localization.StringTable.PasswordOptionShortName());
        passwordArg.SetMasked(true);
        base.GetOutputWriter().Add(passwordArg);

        reinstallArg = new CommandOption(Localization.StringTable.ReinstallOptionName(), Localization.StringTable.CachedString707(), true);
        reinstallArg.GetAliases().Add(Localization.StringTable.CachedString708());
        base.GetOutputWriter().Add(reinstallArg);

        sizeArg = new CommandOption(Localization.StringTable.CachedString709(), Localization.StringTable.CachedString710(), Localization.StringTable.CachedString711());
        sizeArg.GetAliases().Add(Localization.StringTable.CachedString712());
        base.GetOutputWriter().Add(sizeArg);

        sysDriveSizeArg = new CommandOption(Localization.StringTable.CachedString713(), Localization.StringTable.CachedString714());
        sysDriveSizeArg.GetAliases().Add(Localization.StringTable.CachedString715());
        base.GetOutputWriter().Add(sysDriveSizeArg);

        driverFolderArg = new CommandOption(Localization.StringTable.CachedString716(), Localization.StringTable.CachedString717());
        base.GetOutputWriter().Add(driverFolderArg);

        forceArg = new CommandOption(Localization.StringTable.CachedString718(), Localization.StringTable.CachedString719());
        base.GetOutputWriter().Add(forceArg);

        // The base defaults and base initialization follow this command's own options.
        base.AddDefaultOptions();
        base.InitializeCommand();
    }

    /// <summary>
    /// Validate console args here
    /// </summary>
    protected override bool CanExecute()
    {
        if (!base.CanExecute())
        {
            return false;
        }

        // The size is checked only when it is given and parses as an integer, and it must be 0,
        // 256 or 512. For example, 300 fails, and the error shows the option name, its aliases
        // joined by the list separator, the value and the description.
        if (sizeArg.IsSpecified() && sizeArg.TryParseInt(true))
        {
            var validSize = new int[] { 0, 256, 512 };
            if (!validSize.Contains(sizeArg.GetIntValue()))
            {
                string error = string.Format(Localization.StringTable.CachedString720(), sizeArg.Name,
                    string.Join(Localization.StringTable.ListSeparator(), sizeArg.GetAliases()), sizeArg.Value, sizeArg.Description);
                MessageLog.WriteError(error, new string[0]);
                return false;
            }
        }

        //validate driver folder
        if (driverFolderArg.IsSpecified() && !FileHelper.Exists(driverFolderArg.Value))
        {
            // A driver folder that is given but does not exist stops the command before any work
            // starts.
            MessageLog.WriteError(Localization.StringTable.CachedString721(), new string[0]);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Create recovery image
    /// Save it to the provided destination
    /// </summary>
    protected override void OnExecute()
    {
        if (!AddDefaultOptions())
        {
            // Nothing is created without administrator rights; the error is flushed, and no
            // structured result is written.
            MessageLog.WriteError(Localization.StringTable.CachedString699(), new string[0]);
            CommandBase.FlushOutput();
            return;
        }

        string destination = destinationArg.Value;
        // The recovery type text depends only on whether the test mode switch is present; it is
        // printed with the destination and also stored in RecoveryOutput.
        string recoveryType = allowTestModeArg.IsSpecified() ? Localization.StringTable.CachedString701() : Localization.StringTable.CachedString700();
        string format = Localization.StringTable.CachedString702();
        WriteFormatted(format, new object[] { recoveryType, destination });

        RecoveryOutput.RecoveryType = recoveryType;
        RecoveryOutput.DestinationPath = destination;

        string settings = EngineSettings.DefaultSettingsFolder;
        string commonSettings = EngineSettings.CommonSettingsFolder;

        // The request passes the flags as presence checks and the password value as given, along
        // with the entry assembly's folder. It uses an empty system drive size and a size of 0
        // when those options are absent, and OnCreateStep for progress reporting.
        new RecoveryEngine().Create(new RecoveryEngine.RecoveryRequest(allowTestModeArg.IsSpecified(), destination, settings, EditionInfo.GetName(), commonSettings,
            passwordArg.Value, PathCombiner.GetDirectory(Assembly.GetEntryAssembly().Location), reinstallArg.IsSpecified(), sysDriveSizeArg.IsSpecified() ? sysDriveSizeArg.Value : string.Empty, new RecoveryEngine.RecoveryCallback(OnCreateStep),
            driverFolderArg.Value, sizeArg.IsSpecified() ? sizeArg.GetIntValue() : 0, forceArg.IsSpecified()));

        // Done all work, Output RecoveryInfo object
        GetCommandOption();
    }

    /// <summary>
    /// Output recovery results in proper format
    /// </summary>
    public void GetCommandOption()
    {
        // The structured result is written to stdout only with structured output. It takes its errors and
        // warnings from the shared ErrorOutput, which must be an OutputObjectBase.
        if (CommandContext.IsStructuredOutput)
        {
            RecoveryOutput.Result = GetResultMessage();
            RecoveryOutput.Errors = ((OutputObjectBase)CommandContext.ErrorOutput).Errors;
            RecoveryOutput.Warnings = ((OutputObjectBase)CommandContext.ErrorOutput).Warnings;
            // The text is formatted as JSON or as the other structured format, depending on
            // IsJsonFormat.
            CommandContext.OutputText = OutputFormatter<RecoveryInfo>.GetString(RecoveryOutput, CommandContext.IsJsonFormat);

            CommandOutput.ToOutputContentType(CommandContext.IsJsonFormat, OutputType.StdOut);
            CommandOutput.ToOutput(CommandContext.OutputText, CommandContext.IsJsonFormat, OutputType.StdOut);

            // RecoveryOutput is cleared after writing so its results are not repeated on a later
            // call.
            RecoveryOutput.Clear();
        }
    }

    /// <summary> 
    /// Recovery command results
    /// </summary>
    public RecoveryInfo RecoveryOutput = new RecoveryInfo();

    /// <summary>
    /// Add step to recovery output and save log
    /// </summary>
    void OnCreateStep(int stepNumber, int numberOfSteps, string stepDescription)
    {
        // Each step is formatted with its number, the step count and the description, for example
        // 2, 5 and the engine's text. It is then printed and added to RecoveryOutput.Steps in the
        // order the steps arrive.
        string descr = string.Format(Localization.StringTable.CachedString722(), stepNumber, numberOfSteps, stepDescription);
        WriteMessage(descr);
        RecoveryOutput.Steps.Add(descr);
    }
}
