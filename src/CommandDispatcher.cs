/*
 * Builds the top-level command table: it creates each subcommand, registers its command word with
 * the output writer and sends the first argument to the matching subcommand along with the
 * remaining arguments. The remove, list-paths, reset-license, license-info and backup words are
 * registered only in the full edition. Status, version and settings are always registered. Help
 * text is shown when there are no arguments or the first one resolves to the help option. A first
 * argument the writer does not accept is reported as unexpected.
 */
using System.Collections.Generic;
using App.Resources;
using TorbeRo.Backup.CommandLine.Properties;
using TorbeRo.Backup.Engine;

public class CommandDispatcher : CommandBase
{
	public CommandOption CreateCommandWord()
	{
		CommandWord = new CommandOption(StringTable.nJ(), StringTable.m());
		return CommandWord;
	}

	public void Dispatch(string help, string[] args)
	{
		base.GetOutputWriter().SetDescription(string.Format(Resources.strCommandsHelp, EngineSettings.ProductName));

		BackupCommand backupCommand = new BackupCommand();
		ListPathsCommand listPathsCommand = new ListPathsCommand();
		CommandOption listPathsArgument = listPathsCommand.CreateCommandWord();
		ResetLicenseCommand resetLicenseCommand = new ResetLicenseCommand();
		CommandOption resetLicenseArgument = resetLicenseCommand.CreateCommandWord();
		LicenseInfoCommand licenseInfoCommand = new LicenseInfoCommand();
		CommandOption licenseInfoArgument = licenseInfoCommand.CreateCommandWord();
		CommandOption backupCommandArgument = backupCommand.CreateCommandWord();
		RemoveCommand removeCommand = new RemoveCommand();
		CommandOption removeArgument = removeCommand.CreateCommandWord();

		// Outside the full edition these five words are never added to the writer. The list-paths,
		// reset-license and license-info branches below check the edition again.
		if (EditionInfo.IsFullVersion())
		{
			base.GetOutputWriter().Add(removeArgument);
			base.GetOutputWriter().Add(listPathsArgument);
			base.GetOutputWriter().Add(resetLicenseArgument);
			base.GetOutputWriter().Add(licenseInfoArgument);
			base.GetOutputWriter().Add(backupCommandArgument);
		}

		StatusCommand statusCommand = new StatusCommand();
		CommandOption statusCommandArgument = statusCommand.CreateCommandWord();
		base.GetOutputWriter().Add(statusCommandArgument);

		VersionCommand versionCommand = new VersionCommand();
		CommandOption versionCommandArgument = versionCommand.CreateCommandWord();
		base.GetOutputWriter().Add(versionCommandArgument);

		SettingsPage settingsCommand = new SettingsPage();
		CommandOption settingsCommandArgument = settingsCommand.CreateCommandWord();
		base.GetOutputWriter().Add(settingsCommandArgument);

		AddHelpOption(StringTable.nj());

		// && binds tighter than ||, so help is shown for an empty args or for a valid first
		// argument that resolves to HelpOption. IsValidArgument is checked before FindCommand.
		if (args.Length == 0 || base.GetOutputWriter().IsValidArgument(args[0]) && base.GetOutputWriter().FindCommand(args[0]) == HelpOption)
		{
			// A non-empty help string is treated as an error message. It is logged and printed
			// above the help text.
			if (false == string.IsNullOrEmpty(help))
			{
				Log.Error(help);

				WriteFormatted(Resources.strError, help);
			}

			WriteMessage(base.GetOutputWriter().GetHelpText());

			return;
		}

		if (false == base.GetOutputWriter().IsValidArgument(args[0]))
		{
			WriteFormatted(Resources.strUnexpectedArgument, args[0]);

			return;
		}

		// Copies args and drops the command word, e.g. ["status", "-x"] becomes ["-x"].
		List<string> parameters = new List<string>(args);

		parameters.RemoveAt(0);

		// Branches are tested in order and only the first match runs.
		if (settingsCommandArgument.IsCommand(args[0]))
		{
			settingsCommand.ApplyAdvancedMode(false, parameters.ToArray());
		}
		else if (EditionInfo.IsFullVersion() && listPathsArgument.IsCommand(args[0]))
		{
			listPathsCommand.Run(parameters.ToArray());
		}
		else if (EditionInfo.IsFullVersion() && resetLicenseArgument.IsCommand(args[0]))
		{
			resetLicenseCommand.Run(parameters.ToArray());
		}
		else if (EditionInfo.IsFullVersion() && licenseInfoArgument.IsCommand(args[0]))
		{
			LicenseInfoCommand licenseInfo = licenseInfoCommand;

			string[] ps;

			// For license info a non-empty help string replaces the parameters. It is split on
			// single spaces, so "a b" gives ["a", "b"] and a double space yields an empty entry.
			if (false == string.IsNullOrEmpty(help))
			{
				ps = help.Split(' ');
			}
			else
			{
				ps = parameters.ToArray();
			}

			licenseInfo.Run(ps);
		}
		else if (backupCommandArgument.IsCommand(args[0]))
		{
			// Backup, status and version are driven through ParseArguments, while the other
			// commands use Run.
			backupCommand.ParseArguments(parameters.ToArray());
		}
		else if (statusCommandArgument.IsCommand(args[0]))
		{
			statusCommand.ParseArguments(parameters.ToArray());
		}
		else if (removeArgument.IsCommand(args[0]))
		{
			removeCommand.Run(parameters.ToArray());
		}
		else if (versionCommandArgument.IsCommand(args[0]))
		{
			versionCommand.ParseArguments(parameters.ToArray());
		}
	}
}
