/*
 * Command-line command that changes one stored cloud storage account. InitializeCommand registers
 * the options, and CanExecute insists on an account name. OnExecute finds the account by display
 * name and writes each given option into the property that fits the account's concrete connection
 * type. It then hands the changed account to the engine settings and saves them. Any exception
 * during execution is printed as an error message instead of propagating.
 */
using System;
using TorbeRo.Backup.Engine;
using TorbeRo.Backup.Engine.Cloud.Connection;
using TorbeRo.Backup.CommandLine.Properties;

public class EditAccountCommand : CommandBase
{
    #region Arguments
    private CommandOption arAccountName;
    private CommandOption arNewAccountName;
    private CommandOption arAccessKey;
    private CommandOption arSecretKey;
    private CommandOption arServicePoint;
    private CommandOption arBackupName;
    private CommandOption arBackupPrefix;
    private CommandOption arUseSsl;
    #endregion

    public CommandOption CreateCommandWord()
    {
        // "-x" is the word that selects this command. It is stored in the inherited CommandWord as
        // well as returned.
        CommandWord = new CommandOption("-x", Resources.EditAccount_GetParameter_Edit_account_command);
        return CommandWord;
    }

    protected override void InitializeCommand()
    {
        arAccountName = new CommandOption("/accountName", Resources.EditAccount_Run_accountName_Account_name_to_edit);
        base.GetOutputWriter().Add(arAccountName);

        arNewAccountName = new CommandOption("/newAccountName", Resources.EditAccount_Run_newAccountName_Rename_account);
        base.GetOutputWriter().Add(arNewAccountName);

        arAccessKey = new CommandOption("/key", Resources.strAccessKeyParameterDescription);
        base.GetOutputWriter().Add(arAccessKey);

        arSecretKey = new CommandOption("/secretKey", Resources.strSecretKeyParameterDescription);
        base.GetOutputWriter().Add(arSecretKey);

        arServicePoint = new CommandOption("/servicePoint", Resources.strServicePointParameterDescription);
        base.GetOutputWriter().Add(arServicePoint);

        arBackupName = new CommandOption("/bucket", Resources.strBackupNameParameterDescription);
        base.GetOutputWriter().Add(arBackupName);

        arBackupPrefix = new CommandOption("/prefix", Resources.strBackupPrefixParameterDescription);
        base.GetOutputWriter().Add(arBackupPrefix);

        arUseSsl = new CommandOption("/ssl", Resources.strSslParameterDescription);
        base.GetOutputWriter().Add(arUseSsl);

        // All eight options are added before the base initialisation runs. The one mandatory
        // value, the account name, is enforced in CanExecute rather than here.
        base.GetOutputWriter().SetRequiredList(false);

        base.InitializeCommand();
    }

    protected override bool CanExecute()
    {
        // The account name is checked before the base checks, so a missing name is reported on its
        // own.
        if (!arAccountName.IsSpecified())
        {
            MessageLog.WriteError(Resources.strAccountNameIsNotSpecifed);
            return false;
        }

        return base.CanExecute();
    }

    protected override string GetCommandName() { return Resources.strEditAccountCommandHelp; }
    protected override void OnExecute()
    {
        try
        {
            EngineSettings.Instance.Proxer.ApplyProxy();

            BaseConnection currentAccount = null;
            foreach (BaseConnection account in EngineSettings.Instance.Accounts)
            {
                // The match is exact and case-sensitive, and the loop stops at the first hit. If
                // several accounts share a display name, only the first is edited.
                if (account.DisplayName.Equals(arAccountName.Value))
                {
                    currentAccount = account;
                    break;
                }
            }

            // An unknown name writes an error, flushes output and returns before anything is
            // changed or saved.
            if (currentAccount == null)
            {
                MessageLog.WriteError(string.Format(Resources.EditAccount_Run_Account_not_found, arAccountName.Value));
                FlushOutput();
                return;
            }

            if (arNewAccountName.IsSpecified())
                currentAccount.DisplayName = arNewAccountName.Value;

            // The access key lands in a different property per type: Key for S3, Scality and
            // Walrus, AccountName for Azure, BackblazeAccountId for Backblaze, UserName for
            // OpenStack and AccessKey for Google. File-system accounts ignore it. Any other type
            // is cast to S3CommonConnection; if that cast fails, the exception reaches the catch
            // at the end and nothing is saved.
            if (arAccessKey.IsSpecified())
            {
                if (currentAccount is S3Connection)
                    ((S3Connection)currentAccount).Key = arAccessKey.Value;
                else if (currentAccount is AzureConnection)
                    ((AzureConnection)currentAccount).AccountName = arAccessKey.Value;
                else if (currentAccount is BackblazeConnection)
                    ((BackblazeConnection)currentAccount).BackblazeAccountId = arAccessKey.Value;
                else if (currentAccount is OpenStackConnection)
                    ((OpenStackConnection)currentAccount).UserName = arAccessKey.Value;
                else if (currentAccount is FileSystemConnection)
                {
                }
                else if (currentAccount is GoogleConnection)
                    ((GoogleConnection)currentAccount).AccessKey = arAccessKey.Value;
                else if (currentAccount is ScalityConnection)
                    ((ScalityConnection)currentAccount).Key = arAccessKey.Value;
                else if (currentAccount is WalrusConnection)
                    ((WalrusConnection)currentAccount).Key = arAccessKey.Value;
                else 
                    ((S3CommonConnection)currentAccount).Key = arAccessKey.Value;
            }

            // Unlike the access-key branch, an unmatched type here is only logged and the command
            // carries on.
            if (arSecretKey.IsSpecified())
            {
                if (currentAccount is S3Connection)
                    ((S3Connection)currentAccount).SecretKey = arSecretKey.Value;
                else if (currentAccount is OpenStackConnection)
                    ((OpenStackConnection)currentAccount).ApiKey = arSecretKey.Value;
                else if (currentAccount is AzureConnection)
                    ((AzureConnection)currentAccount).SharedKey = arSecretKey.Value;
                else if (currentAccount is BackblazeConnection)
                    ((BackblazeConnection)currentAccount).ApplicationKey = arSecretKey.Value;
                else if (currentAccount is FileSystemConnection)
                {
                }
                else if (currentAccount is GoogleConnection)
                    ((GoogleConnection) currentAccount).SecretKey = arSecretKey.Value;
                else if (currentAccount is S3CommonConnection)
                    ((S3CommonConnection)currentAccount).SecretKey = arSecretKey.Value;
                else
                {
                    Log.ErrorFormat("Unsupported connection type: {0}", currentAccount.GetType());
                }
            }

            if (arServicePoint.IsSpecified())
            {
                // Walrus is tested before S3CommonConnection. Types that match neither ignore the
                // service point without any message.
                if (currentAccount is WalrusConnection)
                    ((WalrusConnection)currentAccount).ServicePoint = arServicePoint.Value;
                else if (currentAccount is S3CommonConnection)
                    ((S3CommonConnection)currentAccount).ServicePoint = arServicePoint.Value;
            }

            // File-system accounts never get a bucket; for them the option is silently ignored.
            if (arBackupName.IsSpecified() && !(currentAccount is FileSystemConnection))
                currentAccount.Bucket = arBackupName.Value;

            if (arBackupPrefix.IsSpecified())
                currentAccount.BackupPath = arBackupPrefix.Value;

            // The SSL option only takes effect when the connection reports SSL support; otherwise
            // it is silently ignored.
            if (arUseSsl.IsSpecified() && currentAccount.IsSupportSSL)
                currentAccount.UseSSL = arUseSsl.GetBoolValue();

            // The changes above live only on the account object until these two calls. An
            // exception earlier in the method skips them.
            EngineSettings.Instance.UpdateAccounts(currentAccount, false);

            EngineSettings.Save(false);

            WriteMessage(Resources.Account_is_successfully_modified);
        }
        catch (Exception ex)
        {
            // Only the exception's message is shown. No success message is written in this case.
            MessageLog.WriteError(ex.Message);
        }
    }
}
