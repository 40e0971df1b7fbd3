/*
 * Runs the command-line command that updates managed-service accounts. ParseArguments parses the
 * arguments, stops if the edition is not activated, and, when a managed-service user is
 * configured, asks the web helper to update the accounts. Settings are saved only if the helper's
 * result asks for it, and GetCommandOption then writes structured output. HandleArguments
 * separately sends an uninstall notification and logs any failure.
 */
using System;
using System.Text;

using App.Resources;
using TorbeRo.Backup.CommandLine.Properties;
using TorbeRo.Backup.Engine;
using TorbeRo.Backup.Engine.Cloud.Connection;
using TorbeRo.Backup.Engine.WebService.MBS;
using TorbeRo.Base;
using TorbeRo.Base.CommandLine;
using TorbeRo.Base.IO;

public class AccountUpdateCommand : CommandBase
{
	public CommandOption CreateCommandWord()
	{
		CommandWord = new CommandOption(StringTable.ConnectionOptionName(), StringTable.ConnectionOptionDescription());
		// The aliases are added to the CommandWord field, so each call replaces the previous
		// option with a new one.
		CommandWord.GetAliases().Add(StringTable.ConnectionValue1());
		CommandWord.GetAliases().Add(StringTable.ConnectionValue2());
		return CommandWord;
	}
	public CommandOption CreateArgumentsCommandWord()
	{
		CommandOption account = new CommandOption(StringTable.AccountOptionName(), StringTable.AccountOptionDescription(), true);
		account.SetVisible(false);
		return account;
	}
	/// <summary>
	/// Updates the managed-service accounts
	/// </summary>
	/// <param name="_args"></param>
	public void ParseArguments(string[] _args)
	{
		base.GetOutputWriter().SetDescription(StringTable.MbsCommandName());
		AddHelpOption(StringTable.MbsOptionNames());
		base.AddDefaultOptions();
		// If parsing fails, pending output is flushed and no account work runs.
		if (!base.ParseArguments(_args))
		{
			CommandBase.FlushOutput();
			return;
		}
		// When the edition is not activated, the message goes to both the console and the error
		// log, and no accounts are touched.
		if (!EditionInfo.IsActivated())
		{
			string ms = StringTable.NotActivated();
			ConsoleWriter.Write(ms);
			MessageLog.WriteError(ms, new string[0]);

			CommandBase.FlushOutput();
			return;
		}

		// A null or empty user makes the method return without writing any result.
		if (!string.IsNullOrEmpty(EngineSettings.Instance.MBSUser))
		{
			try
			{
				var result = TorbeRo.Backup.Engine.WebService.MBS.MBSWebHelper.UpdateAccount(null, null, null, true);
				// Settings are persisted only when the result flags a change; otherwise only a
				// message is printed.
				if (result.NeedToSaveSettings)
				{
					EngineSettings.Save(false);
					ConsoleWriter.Write(StringTable.AccountsUpdated());
					Log.Info(StringTable.AccountsUpdated());
				}
				else
				{
					ConsoleWriter.Write(StringTable.NoAccountUpdates());
					Log.Info(StringTable.NoAccountUpdates());
				}
				// Structured output is produced only on the success path; the catch block writes
				// just the error log.
				GetCommandOption();
			}
			catch (Exception e)
			{
				// Concatenating the exception puts its full string form, not only its message,
				// into the log.
				string message = Resources.strErrorOnUpdatingAccounts + e;
				MessageLog.WriteError(message, new string[0]);
				CommandBase.FlushOutput();
			}
		}
	}

	public void GetCommandOption()
	{
		// In plain-text mode this method writes nothing.
		if (CommandContext.IsStructuredOutput)
		{
			Output.Result = GetResultMessage();
			Output.Errors = CommandContext.ErrorOutput.Errors;
			Output.Warnings = CommandContext.ErrorOutput.Warnings;
			CommandContext.OutputText = OutputFormatter<OutputObjectBase>.GetString(Output, CommandContext.IsJsonFormat);
			TorbeRo.Backup.CommandLine.Output.CommandOutput.ToOutputContentType(CommandContext.IsJsonFormat,
				TorbeRo.Backup.CommandLine.Output.OutputType.StdOut);
			TorbeRo.Backup.CommandLine.Output.CommandOutput.ToOutput(CommandContext.OutputText,
				CommandContext.IsJsonFormat,
				TorbeRo.Backup.CommandLine.Output.OutputType.StdOut);
			// Clearing keeps fields from this call out of any later output built from the shared
			// object.
			Output.Clear();
		}
	}

	/// <summary>
	/// Notifies the managed service about the client uninstall
	/// </summary>
	/// <param name="_args"></param>
	public void HandleArguments(string[] _args)
	{
		try
		{
			BackupNotification2Proxy.OnBackupClientUninstall(
				EngineSettings.Instance.GetBackupClientBaseInfo(), null);
		}
		catch (Exception e)
		{
			Log.Error(StringTable.ErrorOnNotifyingMbs(), e);
		}
	}

	public OutputObjectBase Output = new OutputObjectBase();
}
