/*
 * Registers a new backup storage account from command-line options, with a different option set
 * and list of allowed storage types depending on whether EditionInfo.IsMbs() is true.
 * InitializeCommand creates the option objects and the allowed-type list, and OnBeforeExecute adds
 * edition-dependent notes. OnExecute then runs a chain of validations, each of which logs an error
 * and returns early. Only when every check passes does it build the matching connection object and
 * store it through EngineSettings.Instance.UpdateAccounts, or hand the MBS storage type to
 * MbsAccountHelper, and then save the settings. The option fields are shared between
 * InitializeCommand and OnExecute, so initialization must run first; fields that an edition does
 * not create stay null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using App.Resources;
using TorbeRo.Base.CommandLine;
using TorbeRo.Backup.Engine;
using TorbeRo.Backup.Engine.Cloud.Connection;
using TorbeRo.Backup.CommandLine.Output;
using TorbeRo.Client.Options;
using TorbeRo.GoogleClient.Data;
using TorbeRo.Backup.CommandLine.Properties;

/// <summary>
/// The command keeps all of its state in instance fields: option objects made in InitializeCommand,
/// the allowed-type list, and the account type that OnExecute resolves and compares against at
/// every later step.
/// </summary>
public class AddAccountCommand : CommandBase
{
    /// <summary>
    /// Collects the result, errors and warnings for structured output. GetCommandOption fills it,
    /// prints it and clears it again, so repeated runs do not carry old entries forward.
    /// </summary>
    public OutputObjectBase outputObject = new OutputObjectBase();

    /// <summary>
    /// Addaccount constructor
    /// </summary>
    public AddAccountCommand()
    {
       
    }


    private const string Const_CloudTypeNameAmazonS3 = "AmazonS3";
    private const string Const_CloudTypeNameAmazonGlacier = "Glacier";
    private const string Const_CloudTypeNameAzure = "Azure";
    private const string Const_CloudTypeNameBackblaze = "BackBlaze";
    private const string Const_CloudTypeNameFileSystem = "FileSystem";
    private const string Const_CloudTypeNameGoogle = "Google";
    private const string Const_CloudTypeNameGoogleDrive = "GoogleDrive";
    private const string Const_CloudTypeNameScality = "Scality";
    private const string Const_CloudTypeNameDunkel = "Dunkel";
    private const string Const_CloudTypeNameTiscali = "Tiscali";
    private const string Const_CloudTypeNameHostEurope = "HostEurope";
    private const string Const_CloudTypeNameDreamObjects = "DreamObjects";
    private const string Const_CloudTypeNameSeeweb = "Seeweb";
    private const string Const_CloudTypeNameConnectria = "Connectria";
    private const string Const_CloudTypeNameWalrus = "Walrus";
    private const string Const_CloudTypeNameOpenStack = "OpenStack";
    private const string Const_CloudTypeNameRackspace = "Rackspace";
    private const string Const_CloudTypeNameClodo = "Clodo";
    private const string Const_CloudTypeNameHpCloud = "HPCloud";
    private const string Const_CloudTypeNameHpHelion = "HPHelion";
    private const string Const_CloudTypeNameGreenQloud = "GreenQloud";
    private const string Const_CloudTypeNameS3Compatible = "S3Compatible";
    private const string Const_CloudTypeNameIdcFrontier = "IDCFrontier";
    private const string Const_CloudTypeNameWasabi = "Wasabi";


    private const string Const_Azure_Location_UK = "UK";
    private const string Const_Azure_Location_US = "US";


    /// <summary>
    /// Set once at the start of OnExecute. It holds either the storage-type option value or, in the
    /// MBS edition when that option is absent, mbsStorageName.
    /// </summary>
    private string accountType;

    /// <summary>
    /// Each option field is created in InitializeCommand. In the MBS edition the cloud-credential,
    /// OpenStack, Google and Rackspace options stay null, and in the other edition the MBS user and
    /// password options stay null. That is why OnExecute null-checks several of them before calling
    /// IsSpecified.
    /// </summary>
    private CommandOption accountNameParam;
    private CommandOption storageTypeParam;
    /// <summary>
    /// Although named for access keys, this is the generic first credential: it becomes the account
    /// name for AzureConnection, the user name for OpenStack and Rackspace connections, and the
    /// account id for BackblazeConnection.
    /// </summary>
    private CommandOption amazonS3AccessKeyParam;
    /// <summary>
    /// The generic second credential: it becomes the shared key for AzureConnection, the API key
    /// for OpenStack-derived and Rackspace connections, and the application key for
    /// BackblazeConnection.
    /// </summary>
    private CommandOption amazonS3SecretKeyParam;
    private CommandOption servicePointParam;
    private CommandOption openStackAccessKeyParam;
    private CommandOption useServiceAccountParam;
    private CommandOption googleProjectIdParam;
    private CommandOption rackspaceAccountTypeParam;
    private CommandOption googleAccessKeyServiceAccountParam;
    private CommandOption openStackAuthTypeParam;
    private CommandOption openStackDomainParam;
    private CommandOption privateKeyFilePathParam;
    private CommandOption mbsAccountUserParam;
    private CommandOption mbsAccountPasswordParam;
    private CommandOption backupNameParam;
    private CommandOption backupPrefixParam;
    private CommandOption utilizeHttpsParam;
    private CommandOption mbsServerParam;
    private CommandOption mbsAuthParam;
    private CommandOption mbsOptionsParam;
    private CommandOption mbsTokenParam;

    /// <summary>
    /// Read from DefaultNames.GetMbsStorageType() at the start of InitializeCommand. An account of
    /// this type skips the credential and bucket checks and is handled by MbsAccountHelper instead
    /// of a connection object.
    /// </summary>
    private string mbsStorageName;

    /// <summary>
    /// Text given to the storage-type option as its third argument. It is built from reducedDrList
    /// in the non-MBS edition, or formatted from mbsStorageName and CachedString84() in the MBS
    /// edition.
    /// </summary>
    private string typesOfClouds;

    /// <summary>
    /// Allowed storage-type names. OnExecute rejects any accountType not found here, using
    /// List.Contains, which is an exact, case-sensitive match.
    /// </summary>
    private List<string> reducedDrList;


    /// <summary>
    /// Stores the new option in CommandWord and returns that same instance, so callers and the base
    /// class share one object.
    /// </summary>
    public CommandOption CreateCommandWord()
    {
        CommandWord = new CommandOption(StringTable.CachedString77(), Resources.strAddAcountHelp);
        return CommandWord;
    }

    /// <summary>
    /// Flushes only in the MBS edition. The account-name and duplicate-name checks call FlushOutput
    /// directly, so they flush in both editions.
    /// </summary>
    private void FlushIfMbs()
    {
        if (EditionInfo.IsMbs())
        {
            FlushOutput();
        }
    }

    /// <summary>
    /// Declared with new, so it hides any base member and only runs when called through this type,
    /// as OnExecute does after a successful save. It does nothing unless structured output is on.
    /// It casts CommandContext.ErrorOutput to OutputObjectBase, which throws if the error output is
    /// some other type. Formatting happens before the content type and text are written to stdout,
    /// and the buffer is cleared last.
    /// </summary>
    public new void GetCommandOption()
    {
        if (CommandContext.IsStructuredOutput)
        {
            outputObject.Result = GetResultMessage();
            outputObject.Errors = ((OutputObjectBase)CommandContext.ErrorOutput).Errors;
            outputObject.Warnings = ((OutputObjectBase)CommandContext.ErrorOutput).Warnings;
            CommandContext.OutputText = OutputFormatter<OutputObjectBase>.GetString(outputObject, CommandContext.IsJsonFormat);
            CommandOutput.ToOutputContentType(CommandContext.IsJsonFormat, OutputType.StdOut);
            CommandOutput.ToOutput(CommandContext.OutputText, CommandContext.IsJsonFormat, OutputType.StdOut);
            outputObject.Clear();
        }
    }

    /// <summary>
    /// True only when accountType is CachedString78() and the service-account option was given with
    /// the value CachedString79(). The &amp;&amp; chain checks the account type first. Callers use
    /// this to skip the access-key and secret-key checks, because service accounts supply
    /// credentials from a key file.
    /// </summary>
    private bool IsGoogleServiceAccount()
    {
        return accountType == StringTable.CachedString78() && (useServiceAccountParam.IsSpecified() && useServiceAccountParam.GetValue() == StringTable.CachedString79());
    }

    /// <summary>
    /// Help text differs per edition: the MBS resource when EditionInfo.IsMbs() is true, the
    /// general one otherwise.
    /// </summary>
    protected override string GetCommandName()
    {
        if (!EditionInfo.IsMbs())
        {
            return Resources.strAddAccountCommandHelp;
        }
        return Resources.strAddAccountMBSCommandHelp;
    }

    /// <summary>
    /// Validation runs in a fixed order: storage type, allowed list, account name, duplicate name,
    /// access key, secret key, type-specific options, then backup name. Nothing is written to the
    /// settings until every check has passed and the connection has been built inside the try
    /// block.
    /// </summary>
    protected override void OnExecute()
    {
        if (!EditionInfo.IsMbs())
        {
            // In the non-MBS edition the output-format and yes options are switched off before any
            // work.
            OutputFormatOption.SetEnabled(false);
            YesOption.SetEnabled(false);
        }

        // Example: in the MBS edition with no storage-type option, accountType becomes
        // mbsStorageName. In every other case it is whatever the option holds, which may be null
        // or empty.
        if (!storageTypeParam.IsSpecified() && EditionInfo.IsMbs())
        {
            accountType = mbsStorageName;
        }
        else
        {
            accountType = storageTypeParam.GetValue();
        }

        // Catches the option being absent in the non-MBS edition, or mbsStorageName itself being
        // empty.
        if (string.IsNullOrEmpty(accountType))
        {
            MessageLog.WriteError(Resources.Storage_type_is_not_specified, new string[0]);
            FlushIfMbs();
            return;
        }

        // The non-MBS edition passes the sorted allowed names to IsOneOf. The MBS edition writes
        // its own formatted error built from the option name and the joined list. Both paths
        // return afterward.
        if (!reducedDrList.Contains(accountType))
        {
            string[] cloudTypeNames = reducedDrList.ToArray();

            if (!EditionInfo.IsMbs())
            {
                storageTypeParam.IsOneOf(cloudTypeNames, true);
            }
            else
            {
                MessageLog.WriteError(string.Format(StringTable.CachedString80(), storageTypeParam.Name, string.Join(StringTable.CachedString81(), cloudTypeNames)), new string[0]);
            }
            FlushIfMbs();
            return;
        }

        // Every type except mbsStorageName needs a display name, because it is stored as
        // DisplayName and used for the duplicate check that follows.
        if (accountType != mbsStorageName && !this.accountNameParam.IsSpecified())
        {
            MessageLog.WriteError(Resources.strAccountNameIsNotSpecifed, new string[0]);
            FlushOutput();
            return;
        }

        // Uses IsSameAccountName, an exact ordinal comparison. Names that differ only in letter
        // case are not treated as duplicates.
        if (EngineSettings.Instance.Accounts.FirstOrDefault(IsSameAccountName) != null)
        {
            MessageLog.WriteError(Resources.Account_with_same_name_already_exists, new string[0]);
            FlushOutput();
            return;
        }

        // Starts with the generic missing-access-key message and overwrites it by type; the last
        // matching if wins. Example: the type built as AzureConnection below (CachedString82())
        // gets Account_is_not_specified. The mbsStorageName type and the type built as
        // FileSystemConnection (CachedString84()) get an empty message, meaning no key is
        // required.
        if (amazonS3AccessKeyParam == null || !amazonS3AccessKeyParam.IsSpecified())
        {
            if (!IsGoogleServiceAccount())
            {
                string strMessage = Resources.Access_key_is_not_specified;
                if (accountType == StringTable.CachedString82())
                {
                    strMessage = Resources.Account_is_not_specified;
                }
                if (accountType == StringTable.CachedString83())
                {
                    strMessage = Resources.Query_ID_is_not_specifed;
                }
                if (accountType == mbsStorageName || accountType == StringTable.CachedString84())
                {
                    strMessage = string.Empty;
                }
                if (!string.IsNullOrEmpty(strMessage))
                {
                    MessageLog.WriteError(strMessage, new string[0]);
                    FlushIfMbs();
                    return;
                }
            }
        }

        // Same pattern as the access-key check: the AzureConnection type reports a missing shared
        // key, while the mbsStorageName and file-system types need no secret.
        if (amazonS3SecretKeyParam == null || !amazonS3SecretKeyParam.IsSpecified())
        {
            if (!IsGoogleServiceAccount())
            {
                string strMessage = Resources.Secret_key_is_not_specified;
                if (accountType == StringTable.CachedString82())
                {
                    strMessage = Resources.Shared_key_is_not_specifed;
                }
                if (accountType == mbsStorageName || accountType == StringTable.CachedString84())
                {
                    strMessage = string.Empty;
                }
                if (!string.IsNullOrEmpty(strMessage))
                {
                    MessageLog.WriteError(strMessage, new string[0]);
                    FlushIfMbs();
                    return;
                }
            }
        }

        // The OpenStackConnection type also needs this option, because its value becomes
        // AuthEndpoint when the connection is built.
        if (accountType == StringTable.CachedString85())
        {
            if (openStackAccessKeyParam == null || !openStackAccessKeyParam.IsSpecified())
            {
                MessageLog.WriteError(StringTable.CachedString86(), new string[0]);
                FlushIfMbs();
                return;
            }
        }

        // A service-account setup needs all three options: project id, service-account email and
        // key-file path. They are checked in that order, and only the first missing one is
        // reported.
        if (accountType == StringTable.CachedString78() && useServiceAccountParam.IsSpecified() && useServiceAccountParam.GetValue() == StringTable.CachedString79())
        {
            if (googleProjectIdParam == null || !googleProjectIdParam.IsSpecified())
            {
                MessageLog.WriteError(StringTable.CachedString87(), new string[0]);
                FlushIfMbs();
                return;
            }
            if (googleAccessKeyServiceAccountParam == null || !googleAccessKeyServiceAccountParam.IsSpecified())
            {
                MessageLog.WriteError(StringTable.CachedString88(), new string[0]);
                FlushIfMbs();
                return;
            }
            if (privateKeyFilePathParam == null || !privateKeyFilePathParam.IsSpecified())
            {
                MessageLog.WriteError(StringTable.CachedString89(), new string[0]);
                FlushIfMbs();
                return;
            }
        }

        // Any specified value other than CachedString79() or CachedString90() is rejected, so the
        // auth-type branch later sees only one of those two values.
        if (accountType == StringTable.CachedString78() && useServiceAccountParam.IsSpecified() && useServiceAccountParam.GetValue() != StringTable.CachedString79() && useServiceAccountParam.GetValue() != StringTable.CachedString90())
        {
            MessageLog.WriteError(StringTable.CachedString91(), new string[0]);
            FlushIfMbs();
            return;
        }

        // Fills in CachedString90() when the option is absent. The googleAuthType read later is
        // then never the service-account value, so the access-key and secret-key branch is taken.
        if (accountType == StringTable.CachedString78())
        {
            if (useServiceAccountParam == null || !useServiceAccountParam.IsSpecified())
            {
                useServiceAccountParam.SetValue(StringTable.CachedString90());
            }
        }

        // The Rackspace connection needs this option because its value chooses AccountType when
        // the connection is built.
        if (accountType == StringTable.CachedString92())
        {
            if (rackspaceAccountTypeParam == null || !rackspaceAccountTypeParam.IsSpecified())
            {
                MessageLog.WriteError(StringTable.CachedString93(), new string[0]);
                FlushIfMbs();
                return;
            }
        }
        
        // Holds the error for a missing or invalid backup name; an empty string means the check
        // passed.
        string strData;
        // Without a backup name, the message depends on the type: bucket by default, container for
        // the AzureConnection type, path for the file-system type. The mbsStorageName type needs
        // no backup name at all.
        if (!this.backupNameParam.IsSpecified())
        {
            strData = Resources.Bucket_name_is_not_specified;
            if (accountType == StringTable.CachedString82())
            {
                strData = Resources.Container_name_is_not_specifed;
            }
            if (accountType == StringTable.CachedString84())
            {
                strData = Resources.Path_is_not_specifed;
            }
            if (accountType == mbsStorageName)
            {
                strData = string.Empty;
            }
            if (!string.IsNullOrEmpty(strData))
            {
                MessageLog.WriteError(strData, new string[0]);
                FlushIfMbs();
                return;
            }
        }
        else
        {
            // The validation below clears strData for every accepted name.
            strData = StringTable.DefaultBackupNameMessage();
            // Only the file-system type has its value checked with PathCombiner.IsValidPath. Every
            // other type accepts any specified value.
            if (accountType == StringTable.CachedString84() && !PathCombiner.IsValidPath(this.backupNameParam.GetValue()))
            {
                strData = Resources.Invalid_path_specified;
            }
            else
            {
                strData = string.Empty;
            }

            if (!string.IsNullOrEmpty(strData))
            {
                MessageLog.WriteError(strData, new string[0]);
                FlushIfMbs();
                return;
            }

        }

        // Defaults to false when the option is absent. The Backblaze branch forces it to true, and
        // it is applied as UseSSL only to non-file-system accounts.
        bool isSSL = false;
        if (this.utilizeHttpsParam.IsSpecified())
        {
            isSSL = this.utilizeHttpsParam.GetBoolValue();
        }

        // Any exception from applying the proxy, reading the key file, building or querying a
        // connection, the MBS helpers or saving is caught below. Only its message is logged.
        try
        {
            
            // Runs before any connection object is created or queried in the branches below.
            EngineSettings.Instance.Proxer.ApplyProxy();

            BaseConnection account2Add = null;
            // In the MBS edition only the file-system type builds a connection here, with its path
            // taken from the backup-name option. The mbsStorageName type builds none and is
            // handled after this block, and any other type writes an error.
            if (EditionInfo.IsMbs())
            {
                if (accountType != mbsStorageName)
                {
                    if (accountType == StringTable.CachedString84())
                    {
                        account2Add = new FileSystemConnection();
                        ((FileSystemConnection)account2Add).Path = this.backupNameParam.GetValue();
                    }
                    else
                    {
                        MessageLog.WriteError(StringTable.CachedString94(), new string[0]);
                        FlushIfMbs();
                    }
                }
            }

            else
            {                    
                // Read for every non-MBS type but used only in the Google branch. For that type,
                // the step above guarantees the option has a value.
                string googleAuthType = useServiceAccountParam.GetValue();
                // The if/else chain builds the first matching connection type. Any type without
                // its own branch, such as CachedString118(), which InitializeCommand lists but no
                // branch here matches, falls through to S3Connection at the end.
                if (accountType == StringTable.CachedString82())
                {
                    account2Add = new AzureConnection();
                    ((AzureConnection)account2Add).AccountName = this.amazonS3AccessKeyParam.GetValue();
                    ((AzureConnection)account2Add).SharedKey = this.amazonS3SecretKeyParam.GetValue();
                }
                else if (accountType == StringTable.CachedString84())
                {
                    account2Add = new FileSystemConnection();
                    ((FileSystemConnection)account2Add).Path = this.backupNameParam.GetValue();
                }
                else if (accountType == StringTable.CachedString78())
                {
                    // The connection is created first and then configured by auth type: the
                    // key-file path when the type is CachedString79(), or the access key and
                    // secret key otherwise.
                    account2Add = new GoogleConnection();
                    if (googleAuthType == StringTable.CachedString79())
                    {
                        string privateKeyFileName = privateKeyFilePathParam.GetValue();
                        // The key file must exist and have the extension CachedString111() or
                        // CachedString112(), compared case-insensitively. If not, this return
                        // skips the save even though it is inside the try block.
                        if (!FileValidator.Exists(privateKeyFileName) || (string.Compare(PathCombiner.GetExtension(privateKeyFileName), StringTable.CachedString111(), StringComparison.OrdinalIgnoreCase) != 0 && string.Compare(PathCombiner.GetExtension(privateKeyFileName), StringTable.CachedString112(), StringComparison.OrdinalIgnoreCase) != 0))
                        {
                            MessageLog.WriteError(string.Format(StringTable.CachedString113(), privateKeyFileName), new string[0]);
                            FlushOutput();
                            return;
                        }
                        // The using block disposes the stream even if parsing throws. The
                        // exception then reaches the catch below.
                        using (var privateKeyFileStream = new FileStream(privateKeyFileName, FileMode.Open))
                        {
                            byte[] privateKey;
                            ((GoogleConnection)account2Add).AuthType = GoogleAuthType.JsonKey;
                            ((GoogleConnection)account2Add).OAuth20AppType = GoogleOAuth20AppType.Installed;
                            // For the CachedString111() extension the file is deserialized as
                            // JsonKey. Its private_key is PEM-decoded to bytes, and the project id
                            // and email come from the file. The project-id and email options are
                            // still required by the earlier check but are not read on this path.
                            if (string.Compare(PathCombiner.GetExtension(privateKeyFileName), StringTable.CachedString111(), StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                var json = JsonReader.Deserialize<JsonKey>(privateKeyFileStream);
                                privateKey = PemConverter.Decode(json.private_key);

                                ((GoogleConnection)account2Add).ProjectID = json.project_id;
                                ((GoogleConnection)account2Add).ServiceAccountEMail = json.client_email;
                            }
                            else
                            {
                                // Any other accepted extension is read whole as raw key bytes,
                                // with the stream length cast to int. Disposing the BinaryReader
                                // also closes the stream, and the outer using's second dispose of
                                // a FileStream has no effect.
                                using (BinaryReader binaryReader = new BinaryReader(privateKeyFileStream))
                                {
                                    privateKey = binaryReader.ReadBytes((int)privateKeyFileStream.Length);
                                }

                                ((GoogleConnection)account2Add).ProjectID = googleProjectIdParam.GetValue();
                                ((GoogleConnection)account2Add).ServiceAccountEMail = googleAccessKeyServiceAccountParam.GetValue();
                            }

                            ((GoogleConnection)account2Add).Key = privateKey;
                        }
                    }
                    else
                    {
                        ((GoogleConnection)account2Add).AuthType = GoogleAuthType.Default;
                        ((GoogleConnection)account2Add).AccessKey = this.amazonS3AccessKeyParam.GetValue();
                        ((GoogleConnection)account2Add).SecretKey = this.amazonS3SecretKeyParam.GetValue();
                        ((GoogleConnection)account2Add).OAuth20AppType = GoogleOAuth20AppType.Web;
                    }
                }
                else if (accountType == StringTable.CachedString95())
                {
                    // S3-common pattern, repeated for several types below: the two credential
                    // options become Key and SecretKey. ServicePoint is assigned only when that
                    // option was given; otherwise the property is left as the new object has it.
                    account2Add = new ScalityConnection();
                    ((S3CommonConnection)account2Add).Key = this.amazonS3AccessKeyParam.GetValue();
                    ((S3CommonConnection)account2Add).SecretKey = this.amazonS3SecretKeyParam.GetValue();
                    if (servicePointParam.IsSpecified())
                    {
                        ((S3CommonConnection)account2Add).ServicePoint = servicePointParam.GetValue();
                    }
                }
                else if (accountType == StringTable.CachedString96())
                {
                    account2Add = new S3CompatibleConnection();
                    ((S3CommonConnection)account2Add).Key = this.amazonS3AccessKeyParam.GetValue();
                    ((S3CommonConnection)account2Add).SecretKey = this.amazonS3SecretKeyParam.GetValue();
                    if (servicePointParam.IsSpecified())
                    {
                        ((S3CommonConnection)account2Add).ServicePoint = servicePointParam.GetValue();
                    }
                }
                else if (accountType == StringTable.CachedString97())
                {
                    // Forces SSL on whatever the option says. It then looks up BucketID from the
                    // backup-name value and calls CacheBucket, so a failing lookup throws into the
                    // catch and nothing is saved.
                    account2Add = new BackblazeConnection();
                    BackblazeConnection backblazeConnection = (BackblazeConnection)account2Add;
                    isSSL = true;
                    backblazeConnection.BackblazeAccountId = this.amazonS3AccessKeyParam.GetValue();
                    backblazeConnection.ApplicationKey = this.amazonS3SecretKeyParam.GetValue();
                    backblazeConnection.BucketID = backblazeConnection.GetBucketID(this.backupNameParam.GetValue());
                    backblazeConnection.CacheBucket();
                }
                else if (accountType == StringTable.CachedString98())
                {
                    account2Add = new IDCFrontierConnection();
                    ((S3CommonConnection)account2Add).Key = this.amazonS3AccessKeyParam.GetValue();
                    ((S3CommonConnection)account2Add).SecretKey = this.amazonS3SecretKeyParam.GetValue();
                    if (servicePointParam.IsSpecified())
                    {
                        ((S3CommonConnection)account2Add).ServicePoint = servicePointParam.GetValue();
                    }
                }
                else if (accountType == StringTable.CachedString99())
                {
                    account2Add = new DunkelConnection();
                    ((S3CommonConnection)account2Add).Key = this.amazonS3AccessKeyParam.GetValue();
                    ((S3CommonConnection)account2Add).SecretKey = this.amazonS3SecretKeyParam.GetValue();
                    if (servicePointParam.IsSpecified())
                    {
                        ((S3CommonConnection)account2Add).ServicePoint = servicePointParam.GetValue();
                    }
                }
                else if (accountType == StringTable.CachedString100())
                {
                    account2Add = new WasabiConnection();
                    ((S3CommonConnection)account2Add).Key = this.amazonS3AccessKeyParam.GetValue();
                    ((S3CommonConnection)account2Add).SecretKey = this.amazonS3SecretKeyParam.GetValue();
                    if (servicePointParam.IsSpecified())
                    {
                        ((S3CommonConnection)account2Add).ServicePoint = servicePointParam.GetValue();
                    }
                }
                else if (accountType == StringTable.CachedString101())
                {
                    account2Add = new TiscaliConnection();
                    ((S3CommonConnection)account2Add).Key = this.amazonS3AccessKeyParam.GetValue();
                    ((S3CommonConnection)account2Add).SecretKey = this.amazonS3SecretKeyParam.GetValue();
                    if (servicePointParam.IsSpecified())
                    {
                        ((S3CommonConnection)account2Add).ServicePoint = servicePointParam.GetValue();
                    }
                }
                else if (accountType == StringTable.CachedString102())
                {
                    account2Add = new HostEuropeConnection();                          
                    ((S3CommonConnection)account2Add).Key = this.amazonS3AccessKeyParam.GetValue();
                    ((S3CommonConnection)account2Add).SecretKey = this.amazonS3SecretKeyParam.GetValue();
                    if (servicePointParam.IsSpecified())
                    {
                        ((S3CommonConnection)account2Add).ServicePoint = servicePointParam.GetValue();
                    }
                }
                else if (accountType == StringTable.CachedString103())
                {
                    account2Add = new DreamObjectsConnection();
                    ((S3CommonConnection)account2Add).Key = this.amazonS3AccessKeyParam.GetValue();
                    ((S3CommonConnection)account2Add).SecretKey = this.amazonS3SecretKeyParam.GetValue();
                    if (servicePointParam.IsSpecified())
                    {
                        ((S3CommonConnection)account2Add).ServicePoint = servicePointParam.GetValue();
                    }
                }
                else if (accountType == StringTable.CachedString104())
                {
                    account2Add = new SeewebConnection();
                    ((S3CommonConnection)account2Add).Key = this.amazonS3AccessKeyParam.GetValue();
                    ((S3CommonConnection)account2Add).SecretKey = this.amazonS3SecretKeyParam.GetValue();
                    if (servicePointParam.IsSpecified())
                    {
                        ((S3CommonConnection)account2Add).ServicePoint = servicePointParam.GetValue();
                    }
                }
                else if (accountType == StringTable.CachedString105())
                {
                    account2Add = new ConnectriaConnection();
                    ((S3CommonConnection)account2Add).Key = this.amazonS3AccessKeyParam.GetValue();
                    ((S3CommonConnection)account2Add).SecretKey = this.amazonS3SecretKeyParam.GetValue();
                    if (servicePointParam.IsSpecified())
                    {
                        ((S3CommonConnection)account2Add).ServicePoint = servicePointParam.GetValue();
                    }
                }
                else if (accountType == StringTable.CachedString83())
                {
                    // Unlike the other S3-common branches, this one assigns ServicePoint without
                    // checking whether the option was specified.
                    account2Add = new WalrusConnection();
                    ((S3CommonConnection)account2Add).ServicePoint = servicePointParam.GetValue();
                    ((S3CommonConnection)account2Add).Key = this.amazonS3AccessKeyParam.GetValue();
                    ((S3CommonConnection)account2Add).SecretKey = this.amazonS3SecretKeyParam.GetValue();
                }
                else if (accountType == StringTable.CachedString85())
                {
                    // Maps the user name, API key and the required endpoint option. Without an
                    // auth-type option, AuthType stays as the new object has it.
                    account2Add = new OpenStackConnection();
                    ((OpenStackConnection)account2Add).UserName = this.amazonS3AccessKeyParam.GetValue();
                    ((OpenStackConnection)account2Add).ApiKey = this.amazonS3SecretKeyParam.GetValue();
                    ((OpenStackConnection)account2Add).AuthEndpoint = openStackAccessKeyParam.GetValue();
                    // Value CachedString114() selects AuthV3 with domain type ID, and the domain
                    // option goes to Domain. Value CachedString115() selects AuthV2, and the same
                    // domain option goes to Tenant instead. Any other value changes nothing.
                    if (openStackAuthTypeParam != null && openStackAuthTypeParam.IsSpecified())
                    {
                        if (openStackAuthTypeParam.GetValue() == StringTable.CachedString114())
                        {
                            ((OpenStackConnection)account2Add).AuthType = OpenStackAuthType.AuthV3;
                            
                            ((OpenStackConnection)account2Add).DomainType = OpenStackSettings.KeyTypes.ID;
                            if (openStackDomainParam.IsSpecified())
                            {
                                ((OpenStackConnection)account2Add).Domain = openStackDomainParam.GetValue();
                            }
                        }

                        if (openStackAuthTypeParam.GetValue() == StringTable.CachedString115())
                        {
                            ((OpenStackConnection)account2Add).AuthType = OpenStackAuthType.AuthV2;
                            if (openStackDomainParam.IsSpecified())
                            {
                                ((OpenStackConnection)account2Add).Tenant = openStackDomainParam.GetValue();
                            }
                        }
                    }
                }
                else if (accountType == StringTable.CachedString92())
                {
                    account2Add = new RackspaceConnection();
                    ((RackspaceConnection)account2Add).UserName = this.amazonS3AccessKeyParam.GetValue();
                    ((RackspaceConnection)account2Add).ApiKey = this.amazonS3SecretKeyParam.GetValue();
                    // Value CachedString116() selects CloudFiles, and every other value selects
                    // CloudFilesUK. SetCurrentEndpoint runs after AccountType is assigned, so keep
                    // that order.
                    if (rackspaceAccountTypeParam.GetValue() == StringTable.CachedString116())
                    {
                        ((RackspaceConnection)account2Add).AccountType = AccountType.CloudFiles;
                    }
                    else
                    {
                        ((RackspaceConnection)account2Add).AccountType = AccountType.CloudFilesUK;
                    }
                    ((RackspaceConnection)account2Add).SetCurrentEndpoint();
                }
                else if (accountType == StringTable.CachedString106())
                {
                    // These three types are cast to OpenStackConnection. Only the user name and
                    // API key are set; none of the OpenStack endpoint or auth options are read for
                    // them.
                    account2Add = new ClodoConnection();
                    ((OpenStackConnection)account2Add).UserName = this.amazonS3AccessKeyParam.GetValue();
                    ((OpenStackConnection)account2Add).ApiKey = this.amazonS3SecretKeyParam.GetValue();
                }
                else if (accountType == StringTable.CachedString107())
                {
                    account2Add = new HPCloudConnection();
                    ((OpenStackConnection)account2Add).UserName = this.amazonS3AccessKeyParam.GetValue();
                    ((OpenStackConnection)account2Add).ApiKey = this.amazonS3SecretKeyParam.GetValue();
                }
                else if (accountType == StringTable.CachedString108())
                {
                    account2Add = new HPHelionConnection();
                    ((OpenStackConnection)account2Add).UserName = this.amazonS3AccessKeyParam.GetValue();
                    ((OpenStackConnection)account2Add).ApiKey = this.amazonS3SecretKeyParam.GetValue();
                }
                else if (accountType == StringTable.CachedString109())
                {
                    // Same credential mapping as the other S3-common types, but the service-point
                    // option is not read.
                    account2Add = new GreenQloudConnection();
                    ((S3CommonConnection)account2Add).Key = this.amazonS3AccessKeyParam.GetValue();
                    ((S3CommonConnection)account2Add).SecretKey = this.amazonS3SecretKeyParam.GetValue();
                }
                else if (accountType == StringTable.CachedString110())
                {
                    // Only the credentials are set here. ResolveRegion is called further down,
                    // after Bucket and UseSSL are filled in.
                    account2Add = new GlacierConnection();
                    ((GlacierConnection)account2Add).Key = this.amazonS3AccessKeyParam.GetValue();
                    ((GlacierConnection)account2Add).SecretKey = this.amazonS3SecretKeyParam.GetValue();
                }
                else
                {
                    // Fallback for any type without its own branch: a plain S3Connection with the
                    // two credential options.
                    account2Add = new S3Connection();
                    ((S3CommonConnection)account2Add).Key = this.amazonS3AccessKeyParam.GetValue();
                    ((S3CommonConnection)account2Add).SecretKey = this.amazonS3SecretKeyParam.GetValue();
                }
            }

            // The mbsStorageName type never gets a connection object. Credentials are validated
            // first and the account is modified only afterward, so an exception from validation
            // skips the modification and the save.
            if (accountType == mbsStorageName)
            {
                MbsAccountHelper.ValidateMbsCredentials(mbsServerParam, mbsAuthParam, mbsAccountUserParam, mbsAccountPasswordParam, mbsTokenParam);
                MbsAccountHelper.ModifyAccount(mbsAccountUserParam, mbsServerParam, mbsAccountPasswordParam, utilizeHttpsParam, mbsOptionsParam, mbsAuthParam, backupPrefixParam);
            }
            else
            {
                // Settings shared by every built connection: display name, backup path and, for
                // non-file-system types, SSL and bucket.
                account2Add.DisplayName = this.accountNameParam.GetValue();

                if (backupPrefixParam.IsSpecified())
                {
                    account2Add.BackupPath = backupPrefixParam.GetValue();
                }
                else
                {
                    // Example: with no prefix option on a machine named HOST1, BackupPath becomes
                    // HOST1.
                    account2Add.BackupPath = System.Environment.MachineName;
                }

                // The file-system type keeps only the Path set from the backup-name option, so
                // Bucket and UseSSL are left untouched.
                if (accountType != StringTable.CachedString84())
                {
                    account2Add.UseSSL = isSSL;
                    account2Add.Bucket = backupNameParam.GetValue();
                }
                
                // Runs after the bucket, SSL flag and credentials are in place.
                if (account2Add is GlacierConnection)
                {
                    ((GlacierConnection)account2Add).ResolveRegion();
                }
                EngineSettings.Instance.UpdateAccounts(account2Add, false);
            }
            
            // Runs on both the MBS-helper path and the connection path, and only after every
            // earlier step has completed without an exception.
            EngineSettings.Save(false);

            WriteMessage(Resources.Account_is_successfully_created);

            // Emits structured output only when CommandContext asks for it; otherwise the success
            // message above is all that is printed.
            GetCommandOption();

        }
        catch (Exception exc)
        {

            // Only the exception message is logged, with no type or stack. In the MBS edition the
            // output is then flushed.
            MessageLog.WriteError(exc.Message, new string[0]);
            FlushIfMbs();

        }   


    }

    /// <summary>
    /// mbsStorageName must be read first because both editions' type lists and the MBS help text
    /// use it. Options are registered with the output writer in the order they are created here.
    /// </summary>
    protected override void InitializeCommand()
    {
        mbsStorageName = DefaultNames.GetMbsStorageType();

        accountNameParam = new CommandOption(StringTable.CachedString117(), Resources.strDisplayNameDescription);
        base.GetOutputWriter().Add(accountNameParam);

        if (!EditionInfo.IsMbs())
        {
            // Non-MBS edition: 22 type names are added, sorted with List.Sort's default comparer
            // and joined into the help text, so the help shows them in that sorted order.
            List<string> drNames = new List<string>();
            drNames.Add(StringTable.CachedString118());
            drNames.Add(StringTable.CachedString82());
            drNames.Add(StringTable.CachedString97());
            drNames.Add(StringTable.CachedString110());
            drNames.Add(StringTable.CachedString84());
            drNames.Add(StringTable.CachedString78());
            drNames.Add(StringTable.CachedString95());
            drNames.Add(StringTable.CachedString99());
            drNames.Add(StringTable.CachedString101());
            drNames.Add(StringTable.CachedString102());
            drNames.Add(StringTable.CachedString103());
            drNames.Add(StringTable.CachedString104());
            drNames.Add(StringTable.CachedString105());
            drNames.Add(StringTable.CachedString85());
            drNames.Add(StringTable.CachedString92());
            drNames.Add(StringTable.CachedString106());
            drNames.Add(StringTable.CachedString107());
            drNames.Add(StringTable.CachedString108());
            drNames.Add(StringTable.CachedString109());
            drNames.Add(StringTable.CachedString96());
            drNames.Add(StringTable.CachedString98());
            drNames.Add(StringTable.CachedString100());
            reducedDrList = drNames;
            reducedDrList.Sort();
            this.typesOfClouds = String.Join(StringTable.CachedString119(), reducedDrList);
        }
        else
        {
            // MBS edition: only the file-system type and mbsStorageName are allowed.
            List<string> drNames = new List<string>();
            drNames.Add(StringTable.CachedString84());
            drNames.Add(mbsStorageName);
            reducedDrList = drNames;
            typesOfClouds = string.Format(StringTable.CachedString120(), mbsStorageName, StringTable.CachedString84());
        }

        // The third argument carries the allowed-type text built above.
        storageTypeParam = new CommandOption(StringTable.CachedString121(), Resources.strStorageTypeParameterDescription, this.typesOfClouds);
        base.GetOutputWriter().Add(storageTypeParam);

        // Reset so that options the current edition does not create stay null, which the null
        // checks in OnExecute depend on.
        amazonS3AccessKeyParam = null;
        amazonS3SecretKeyParam = null;
        servicePointParam = null;
        openStackAccessKeyParam = null;
        useServiceAccountParam = null;
        googleProjectIdParam = null;
        rackspaceAccountTypeParam = null;
        googleAccessKeyServiceAccountParam = null;
        openStackAuthTypeParam = null;
        openStackDomainParam = null;
        privateKeyFilePathParam = null;
        mbsAccountUserParam = null;
        mbsAccountPasswordParam = null;

        if (EditionInfo.IsMbs())
        {
            mbsAccountUserParam = new CommandOption(StringTable.CachedString122(), Resources.AddMBSAccount_Run_email_Specify_user_email);
            base.GetOutputWriter().Add(mbsAccountUserParam);

            mbsAccountPasswordParam = new CommandOption(StringTable.CachedString123(), Resources.AddMBSAccount_Run_password_Specify_password_for_user);
            // The password is masked.
            mbsAccountPasswordParam.SetMasked(true);

            base.GetOutputWriter().Add(mbsAccountPasswordParam);
        }
        else
        {
            // Both credential options are masked because they carry secrets for every cloud type.
            amazonS3AccessKeyParam = new CommandOption(StringTable.CachedString124(), Resources.strAccessKeyParameterDescription);
            amazonS3AccessKeyParam.SetMasked(true);
            base.GetOutputWriter().Add(amazonS3AccessKeyParam);
            
            amazonS3SecretKeyParam = new CommandOption(StringTable.CachedString125(), Resources.strSecretKeyParameterDescription);
            amazonS3SecretKeyParam.SetMasked(true);
            base.GetOutputWriter().Add(amazonS3SecretKeyParam);

            servicePointParam = new CommandOption(StringTable.CachedString126(), Resources.strServicePointParameterDescription);
            base.GetOutputWriter().Add(servicePointParam);

            // The OpenStack and Google options are registered with SetVisible(false). The
            // Rackspace option further down is registered without that call.
            openStackAccessKeyParam = new CommandOption(StringTable.CachedString127(), StringTable.CachedString128());
            openStackAccessKeyParam.SetVisible(false);
            base.GetOutputWriter().Add(openStackAccessKeyParam);

            openStackAuthTypeParam = new CommandOption(StringTable.CachedString129(), StringTable.CachedString130(), StringTable.CachedString131());
            openStackAuthTypeParam.SetVisible(false);
            base.GetOutputWriter().Add(openStackAuthTypeParam);

            openStackDomainParam = new CommandOption(StringTable.CachedString132(), StringTable.CachedString133());
            openStackDomainParam.SetVisible(false);
            base.GetOutputWriter().Add(openStackDomainParam);

            useServiceAccountParam = new CommandOption(StringTable.CachedString134(), StringTable.CachedString135(), StringTable.CachedString136());
            useServiceAccountParam.SetVisible(false);
            base.GetOutputWriter().Add(useServiceAccountParam);

            googleAccessKeyServiceAccountParam = new CommandOption(StringTable.CachedString137(), StringTable.CachedString138());
            googleAccessKeyServiceAccountParam.SetVisible(false);
            base.GetOutputWriter().Add(googleAccessKeyServiceAccountParam);

            googleProjectIdParam = new CommandOption(StringTable.CachedString139(), StringTable.CachedString140());
            googleProjectIdParam.SetVisible(false);
            base.GetOutputWriter().Add(googleProjectIdParam);

            privateKeyFilePathParam = new CommandOption(StringTable.CachedString141(), StringTable.CachedString142());
            privateKeyFilePathParam.SetVisible(false);
            base.GetOutputWriter().Add(privateKeyFilePathParam);

            // The third argument is formatted from CachedString116(), the value OnExecute maps to
            // CloudFiles, and CachedString146().
            rackspaceAccountTypeParam = new CommandOption(StringTable.CachedString143(), StringTable.CachedString144(), string.Format(StringTable.CachedString145(), StringTable.CachedString116(), StringTable.CachedString146()));
            base.GetOutputWriter().Add(rackspaceAccountTypeParam);
        }
        
        // Same option name in both editions; only the description differs.
        if (EditionInfo.IsMbs())
        {
            backupNameParam = new CommandOption(StringTable.CachedString147(), Resources.strBackupNameMBSParameterDescription);
        }
        else
        {
            backupNameParam = new CommandOption(StringTable.CachedString147(), Resources.strBackupNameParameterDescription);
        }
        
        base.GetOutputWriter().Add(backupNameParam);

        backupPrefixParam = new CommandOption(StringTable.CachedString148(), Resources.strBackupPrefixParameterDescription);
        base.GetOutputWriter().Add(backupPrefixParam);

        utilizeHttpsParam = null;
        // The third argument is CachedString150(). OnExecute reads this option with GetBoolValue
        // only when it is specified.
        utilizeHttpsParam = new CommandOption(StringTable.CachedString149(), Resources.strSslParameterDescription, StringTable.CachedString150());
        base.GetOutputWriter().Add(utilizeHttpsParam);

        // After the default options, BuildMbsOptions assigns the server, auth, options and token
        // fields through out parameters in both editions. The required list is then switched off
        // and the base initialization runs last.
        base.AddDefaultOptions();
        MbsAccountHelper.BuildMbsOptions(base.GetOutputWriter(), out mbsServerParam, out mbsAuthParam, out mbsOptionsParam, out mbsTokenParam);
        base.GetOutputWriter().SetRequiredList(false);
        base.InitializeCommand();
    }

    /// <summary>
    /// Each note is added independently according to an EditionInfo feature check, so any
    /// combination of the four can appear.
    /// </summary>
    protected override void OnBeforeExecute()
    {
        string noteName;

        if (EditionInfo.HasAccountNote())
        {
            noteName = StringTable.CachedString151();
            base.GetOutputWriter().GetNotes().Add(new CommandNote(noteName, StringTable.CachedString152()));
        }

        if (EditionInfo.IsMbs() && EditionInfo.SupportsStorageLimits())
        {
            noteName = StringTable.CachedString153();
            base.GetOutputWriter().GetNotes().Add(new CommandNote(noteName, StringTable.CachedString154()));
        }

        if (EditionInfo.IsMbs() && EditionInfo.SupportsDeduplication())
        {
            noteName = StringTable.CachedString155();
            base.GetOutputWriter().GetNotes().Add(new CommandNote(noteName, StringTable.AccountNoteText()));
        }

        if (EditionInfo.IsMbs() && EditionInfo.SupportsComments())
        {
            noteName = StringTable.CachedString156();
            base.GetOutputWriter().GetNotes().Add(new CommandNote(noteName, StringTable.CachedString157()));
        }
    }

    /// <summary>
    /// Predicate for the duplicate-name search. The comparison uses ==, an exact, case-sensitive
    /// ordinal match against the current account-name option value.
    /// </summary>
    private bool IsSameAccountName(BaseConnection connection)
    {
        return (connection.DisplayName == this.accountNameParam.GetValue());
    }
}
