/*
 * Edits an account's settings from command-line options. InitializeCommand registers the email,
 * password, prefix, SSL and default-account options, plus the options MbsAccountHelper builds.
 * CanExecute lets the default-account flag bypass the base checks. OnExecute enforces restrictions
 * on that flag, then validates the credentials and passes every option to
 * MbsAccountHelper.ModifyAccount.
 */
using System;
using System.Security.Principal;
using TorbeRo.Backup.CommandLine;
using TorbeRo.Backup.CommandLine.Properties;

public class EditMbsAccountCommand : CommandBase
{
    public CommandOption CreateCommandWord()
    {
        // The option is stored in CommandWord, with one alias added from resources.
        CommandWord = new CommandOption("-x",
            Resources.EditAccount_GetParameter_Edit_account_command);
        CommandWord.GetAliases().Add(Resources.Name);

        return CommandWord;
    }

    private CommandOption _prMBSEmail;
    private CommandOption _prMBSPassword;
    private CommandOption _prMBSServer;
    private CommandOption _prMBSPort;
    private CommandOption _prMBSBackupPrefix;
    private CommandOption _prMBSSsl;
    private CommandOption _prLtsDefaultAccount;
    private CommandOption _prMBSAccountType;
    private CommandOption _prMBSValidation;

    protected override void InitializeCommand()
    {
        _prMBSEmail = new CommandOption(ConstParameter_Strings.strMBSEmailParameterName,
            Resources.AddMBSAccount_Run_email_Specify_user_email);
        base.GetOutputWriter().Add(_prMBSEmail);

        _prMBSPassword = new CommandOption(ConstParameter_Strings.strMBSPasswordParameterName,
            Resources.AddMBSAccount_Run_password_Specify_password_for_user);
        base.GetOutputWriter().Add(_prMBSPassword);

        _prMBSBackupPrefix =
            new CommandOption(ConstParameter_Strings.strBackupPrefixParameterName, Resources.strBackupPrefixParameterDescription);
        base.GetOutputWriter().Add(_prMBSBackupPrefix);

        _prMBSSsl = new CommandOption(ConstParameter_Strings.strSslParameterName, Resources.strSslParameterDescription);
        base.GetOutputWriter().Add(_prMBSSsl);


        _prLtsDefaultAccount = new CommandOption(ConstParameter_Strings.strSetDefaultParameter, ConstParameter_Strings.strSetDefaultParameterDescription, true);
        base.GetOutputWriter().Add(_prLtsDefaultAccount);

        // The helper creates the server, port, account type and validation options and returns
        // them through out parameters.
        MbsAccountHelper.BuildMbsOptions(base.GetOutputWriter(), out _prMBSServer, out _prMBSPort, out _prMBSAccountType, out _prMBSValidation);
        // Turns off the required list before the base initialisation runs.
        base.GetOutputWriter().SetRequiredList(false);

        base.InitializeCommand();
    }

    protected override bool CanExecute()
    {
        // When the default-account flag is given, the base checks are skipped and the command goes
        // straight to OnExecute.
        if (_prLtsDefaultAccount.IsSpecified())
        {
            return true;
        }

        return base.CanExecute();
    }

    protected override string GetCommandName()
    {
        return Resources.strEditMBSAccountCommandHelp;
    }

    protected override void OnExecute()
    {
        // Setting the default account throws in three cases: when run as the SYSTEM account, when
        // this is not the backup-only edition, or when the user's domain name equals the machine
        // name, which means a local account of this machine.
        if (_prLtsDefaultAccount.IsSpecified())
        {
            if (WindowsIdentity.GetCurrent().IsSystem)
            {
                throw new Exception(Resources.strSetDefaultLtsAccoutPSDenied);
            }
            if (!AdminChecker.IsBackupOnlyEdition())
            {
                throw new Exception(String.Format(Resources.strRestrictedUsageForMspmOnlySoftwareEdition, Environment.MachineName));

            }
            if (String.Compare(Environment.MachineName, Environment.UserDomainName, StringComparison.OrdinalIgnoreCase) == 0 )
            {
                throw new Exception(String.Format(Resources.strUnableToSetDefaultLtsAccountUnderDownlevelAccount, WindowsIdentity.GetCurrent().Name));
            }

        }
        // Credentials are validated before the account is modified, and this runs whether or not
        // the default flag was given.
        MbsAccountHelper.ValidateMbsCredentials(_prMBSServer, _prMBSPort, _prMBSEmail, _prMBSPassword, _prMBSValidation);
        MbsAccountHelper.ModifyAccount(_prMBSEmail, _prMBSServer, _prMBSPassword, _prMBSSsl, _prMBSAccountType, _prMBSPort, _prMBSBackupPrefix);
    }
}
