using System.Collections.Generic;
using App.Resources;
using TorbeRo.Backup.CommandLine.Properties;
using TorbeRo.Backup.Engine;

/// <summary>
/// Routes the first argument to the matching command and passes it the remaining arguments.
/// </summary>
public class CommandDispatcher : CommandBase
{
	public new CommandOption GetDefaultAccount()
	{
		AccountOption = new CommandOption(StringTable.nJ(), StringTable.m());
		return AccountOption;
	}

	public void Dispatch(string help, string[] args)
	{
		base.GetDefaultAccount().SetDescription(string.Format(Resources.strCommandsHelp, EngineSettings.ProductName));

		BackupCommand backupCommand = new BackupCommand();
		ListPathsCommand listPathsCommand = new ListPathsCommand();
		CommandOption listPathsArgument = listPathsCommand.GetDefaultAccount();
		ResetLicenseCommand resetLicenseCommand = new ResetLicenseCommand();
		CommandOption resetLicenseArgument = resetLicenseCommand.GetDefaultAccount();
		LicenseInfoCommand licenseInfoCommand = new LicenseInfoCommand();
		CommandOption licenseInfoArgument = licenseInfoCommand.GetDefaultAccount();
		CommandOption backupCommandArgument = backupCommand.GetDefaultAccount();
		RemoveCommand removeCommand = new RemoveCommand();
		CommandOption removeArgument = removeCommand.GetDefaultAccount();

		// Remove, list-paths, license and backup commands are registered only in the full version;
		// the routing below checks the edition again for some of them.
		if (EditionInfo.IsFullVersion())
		{
			base.GetDefaultAccount().Add(removeArgument);
			base.GetDefaultAccount().Add(listPathsArgument);
			base.GetDefaultAccount().Add(resetLicenseArgument);
			base.GetDefaultAccount().Add(licenseInfoArgument);
			base.GetDefaultAccount().Add(backupCommandArgument);
		}

		StatusCommand statusCommand = new StatusCommand();
		CommandOption statusCommandArgument = statusCommand.GetDefaultAccount();
		base.GetDefaultAccount().Add(statusCommandArgument);

		VersionCommand versionCommand = new VersionCommand();
		CommandOption versionCommandArgument = versionCommand.GetDefaultAccount();
		base.GetDefaultAccount().Add(versionCommandArgument);

		SettingsPage settingsCommand = new SettingsPage();
		CommandOption settingsCommandArgument = settingsCommand.GetDefaultAccount();
		base.GetDefaultAccount().Add(settingsCommandArgument);

		SetCommandOption(StringTable.nj());

		// With no arguments, or when the first argument is the help option, any given error text
		// is logged and printed, followed by the command list.
		if (args.Length == 0 || base.GetDefaultAccount().IsValidArgument(args[0]) && base.GetDefaultAccount().FindCommand(args[0]) == PrimaryOption)
		{
			if (false == string.IsNullOrEmpty(help))
			{
				Log.Error(help);

				WriteFormatted(Resources.strError, help);
			}

			WriteMessage(base.GetDefaultAccount().GetHelpText());

			return;
		}

		// Anything that is neither help nor a registered command is reported as unexpected.
		if (false == base.GetDefaultAccount().IsValidArgument(args[0]))
		{
			WriteFormatted(Resources.strUnexpectedArgument, args[0]);

			return;
		}

		List<string> parameters = new List<string>(args);

		// The command name is dropped so each command sees only its own arguments.
		parameters.RemoveAt(0);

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

			// A non-empty help string replaces the command-line arguments for the license info
			// command, split on single spaces.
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
