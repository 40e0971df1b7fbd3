/*
 * Runs a hidden command that fetches a plan by ID from a remote plan-status web service, installs
 * it in the local engine, runs it, and reports its progress, log and outcome back to that service.
 * ParseArguments registers and checks the options, optionally imports an encrypted account list,
 * then calls Execute. Execute configures settings and licensing, waits for the backup service,
 * creates and saves the plan, starts it and polls until it finishes, is cancelled or stops
 * reporting. Status goes out through _UpdateStatus and the log file through _UpdateBackupPlanLog.
 * When Execute returns false or throws, ParseArguments emails a failure report that names the plan
 * held in _plan.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using App.Resources;
using TorbeRo.Backup.Engine;
using TorbeRo.Backup.Engine.Cloud.Connection;
using TorbeRo.Backup.Engine.DBUtils;
using TorbeRo.Backup.Engine.Plan;
using TorbeRo.Backup.Engine.Plan.VM;
using TorbeRo.Backup.Engine.RemoteExecService;
using TorbeRo.Backup.Engine.Status;
using TorbeRo.Backup.Engine.Status.Error;
using TorbeRo.Backup.Engine.Status.Monitoring;
using TorbeRo.Backup.Engine.Utils;
using TorbeRo.Backup.Engine.WebService;
using TorbeRo.Backup.Engine.WebService.MBS;
using TorbeRo.Base;
using TorbeRo.Base.Encryption;
using TorbeRo.Client.Options;

internal class VersionCommand : CommandBase
{
    /// <summary>
    /// Set in Execute only after the plan has been saved and looked up again; it stays null if
    /// Execute fails earlier, and the failure email then uses the NoPlanName text.
    /// </summary>
    private BasePlan _plan;

    public CommandOption CreateCommandWord()
    {
        // The command word is hidden from help listings, so it is reached only when invoked by
        // name.
        CommandWord = new CommandOption(StringTable.RemoteRestoreCommand(), StringTable.RemoteRestoreCommandHelp());
        CommandWord.SetVisible(false);
        return CommandWord;
    }

    /// <summary>
    /// Declared with new, so it hides the base ParseArguments and runs only through a
    /// VersionCommand-typed reference. It calls the base parser itself after registering its own
    /// options.
    /// </summary>
    public new void ParseArguments(string[] argvs)
    {
        base.GetOutputWriter().SetDescription(StringTable.RemoteRestoreUsage());
        // Each option is added to the output writer before base.ParseArguments runs, so the parser
        // recognises it and the help text lists it.
        var planIdOption = new CommandOption(StringTable.PlanIdOption(), StringTable.PlanIdOptionHelp());
        base.GetOutputWriter().Add(planIdOption);
        var userOption = new CommandOption(StringTable.UserOption(), StringTable.UserOptionHelp());
        userOption.GetAliases().Add(StringTable.UserOptionAlias());
        base.GetOutputWriter().Add(userOption);
        var passwordOption = new CommandOption(StringTable.PasswordOption(), StringTable.PasswordOptionHelp());
        passwordOption.GetAliases().Add(StringTable.PasswordOptionAlias());
        base.GetOutputWriter().Add(passwordOption);
        var serviceOption = new CommandOption(StringTable.ServiceOption(), StringTable.ServiceOptionHelp());
        serviceOption.GetAliases().Add(StringTable.ServiceOptionAlias());
        base.GetOutputWriter().Add(serviceOption);
        var endpointOption = new CommandOption(StringTable.MbsEndpointOption(), StringTable.MbsEndpointOptionHelp());
        base.GetOutputWriter().Add(endpointOption);
        var accountListOption = new CommandOption(StringTable.AccountListOption(), StringTable.AccountListOptionHelp());
        base.GetOutputWriter().Add(accountListOption);

        // On a parse failure the buffered output is flushed and the command ends without
        // contacting the service.
        if (!base.ParseArguments(argvs))
        {
            CommandBase.FlushOutput();
            return;
        }

        // Plan ID and service URL are always required, and user and password only in the MBS
        // edition, where Execute uses them to configure the account. If any required option is
        // missing, the help text is printed and nothing else happens.
        if (!planIdOption.IsSpecified() || (EditionInfo.IsMbs() && (!userOption.IsSpecified() || !passwordOption.IsSpecified())) || !serviceOption.IsSpecified())
        {
            WriteOutput(base.GetOutputWriter().GetHelpText());
            return;
        }

        // A false return and a thrown exception lead to the same failure email; only the exception
        // is logged first. The account list is imported only when it is non-empty and differs from
        // the NoPasswordMarker text.
        try
        {
            // import accounts
            if (accountListOption.IsSpecified() && !string.IsNullOrEmpty(accountListOption.GetValue()) && accountListOption.GetValue() != StringTable.NoPasswordMarker())
                ImportAccounts(accountListOption.GetValue());

            var retVal = Execute(serviceOption, endpointOption, userOption, passwordOption, planIdOption);
            if (!retVal)
            {
                // The address is the user option's value, which can be empty when the option was
                // omitted in a non-MBS edition; RestoreRemoteReport swallows send errors.
                RestoreRemoteReport(userOption.GetValue(),
                    StringTable.RestoreFailedReport() + ((_plan != null) ? _plan.Name : StringTable.NoPlanName()));
            }
        }
        catch (Exception error)
        {
            Log.Error(error);
            RestoreRemoteReport(userOption.GetValue(),
                StringTable.RestoreFailedReport() + ((_plan != null) ? _plan.Name : StringTable.NoPlanName()));
        }
    }

    /// <summary>
    /// Decrypts the list, deserializes it into BaseConnection objects and adds each one whose ID is
    /// not already present, so importing the same list twice adds nothing new. Every connection is
    /// marked FromExport, skipped ones too. Any exception is logged and not rethrown, and settings
    /// are saved only when the whole loop completes.
    /// </summary>
    private void ImportAccounts(string accountList)
    {
        try
        {
            var decrypted = Settings.Decrypt(accountList);
            var connections = SerializeHelper<BaseConnection[]>.FromText(decrypted);
            foreach (var connection in connections)
            {
                connection.FromExport = true;
                if (EngineSettings.Instance.Accounts.All(t => t.ID != connection.ID))
                {
                    // Encrypted properties are loaded only for connections that are actually
                    // added.
                    connection.LoadEncryptedProperties();
                    EngineSettings.Instance.Accounts.Add(connection);
                }
            }
            EngineSettings.Save(false);
        }
        catch (Exception error)
        {
            Log.Error(StringTable.ImportAccountsFailed(), error);
        }
    }

    /// <summary>
    /// Returns true only when the plan ends in Idle mode. Licensing, service-start, cancellation
    /// and failed-run cases return false. Any exception is sent to the service through
    /// SetFailedStatusText and then rethrown to ParseArguments.
    /// </summary>
    private bool Execute(CommandOption service, CommandOption endpoint, CommandOption user, CommandOption pass, CommandOption planIdOption)
    {
        WriteMessage(StringTable.ConnectingToService());
        // A service URL that starts with the SecureEndpointPrefix text selects transport security;
        // any other URL uses no security. MaxReceivedMessageSize is raised to int.MaxValue, so
        // large plan or status replies are not rejected by the default WCF limit.
        var isSecure = service.GetValue().StartsWith(StringTable.SecureEndpointPrefix());
        var wcfBinding = new System.ServiceModel.BasicHttpBinding(isSecure ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None)
        {
            MaxReceivedMessageSize = int.MaxValue
        };
        RMPlanStatusClient planStatusClient = new RMPlanStatusClient(wcfBinding, new System.ServiceModel.EndpointAddress(service.GetValue()));
        try
        {
            // The logger and the saved engine settings both switch to Debug, and auto-update is
            // turned off; these settings stay in place after the command ends.
            TordaFenLogger.LoggingLevel = LoggingLevel.Debug;

            // Enable detailed logging too
            WriteMessage(StringTable.EnablingDebugLogging());
            EngineSettings.Instance.LoggingLevel = LoggingLevel.Debug;
            EngineSettings.Instance.DisableAutoUpdate = true;
            EngineSettings.Save(false);

            // Setup MBS endpoint
            if (endpoint.IsSpecified())
            {
                WriteFormatted(StringTable.UsingMbsEndpoint(), endpoint.GetValue());
                EngineSettings.Instance.MBSEndpoint = endpoint.GetValue();
                EngineSettings.Save(false);
                // Reset runs after the new endpoint is saved, so anything it rebuilds sees the new
                // value.
                WebServiceFactory.Reset();
            }

            if (EditionInfo.IsMbs())
            {
                WriteFormatted(StringTable.UpdatingMbsAccount(), user.GetValue());
                // Three attempts with growing waits; see _Configure.
                _Configure(user.GetValue(), pass.GetValue(), 3);
            }
            else
            {
                WriteFormatted(StringTable.ActivatingLicense(), user.GetValue());
                // Non-MBS editions activate a licence instead, and a failed activation returns
                // false before the service wait.
                if (!ImportAccount(user))
                    return false;
            }

            // wait for service
            WriteMessage(StringTable.WaitingForService());
            // Polls for up to 10 minutes. SpinUntil's own result is discarded, so the check is
            // repeated below.
            SpinWait.SpinUntil(() => DatabaseLock.IsServiceRunning(EngineSettings.ServiceName), TimeSpan.FromMinutes(10));

            if (!DatabaseLock.IsServiceRunning(EngineSettings.ServiceName))
            {
                Log.Error(StringTable.ServiceNotRunning());
                return false;
            }

            var planId = planIdOption.GetValue();
            // Cancellation is checked before the plan is fetched, again just before it starts, and
            // on every poll while it runs. A failed check counts as not cancelled.
            if (ValidateCanceled(planStatusClient, planId))
            {
                WriteMessage(StringTable.ExecutionCanceled());
                return false;
            }

            WriteMessage(StringTable.ReloadingPlans());
            PlanManager.SendMessage(new SystemMessage(StringTable.ReloadPlansMessage(), CallBackEventTypes.PlanChanged, true));

            WriteFormatted(StringTable.GettingPlan(), planIdOption.GetValue());
            var planAsText = planStatusClient.GetPlan(planIdOption.GetValue());
            WriteMessage(StringTable.CreatingPlan());
            // The plan text from the service is turned into a plan object here; it is saved and
            // started further down.
            BasePlan plan = PlanManager.CreatePlan(planAsText, true);

            // For disk-image restore plans, IsRemoteRestore is cleared and the connection's
            // BackupPath is set to RemoteRestorePrefix, even when that prefix is empty (only a
            // message is written then). A notification carried by the plan replaces the engine's
            // global NotificationSettings.
            if (plan is RestoreDiskImagePlanBase)
            { // Inject restore settings to existing plan
                WriteMessage(StringTable.ConfiguringRestorePlan());
                ((RestoreDiskImagePlanBase)plan).IsRemoteRestore = false;
                WriteMessage(StringTable.CheckingPlanConnection());
                // A missing connection throws with the connection ID appended, so the service
                // receives it through SetFailedStatusText.
                if (plan.GetActualConnection() == null)
                    throw new Exception(StringTable.RestorePlanNoConnection() + plan.ConnectionID);

                // inject remote restore path
                var remoteRestorePrefix = ((RestoreDiskImagePlanBase)plan).RemoteRestorePrefix;
                WriteFormatted(StringTable.RemoteRestorePrefix(), remoteRestorePrefix);
                if (string.IsNullOrEmpty(remoteRestorePrefix))
                    WriteMessage(StringTable.RestorePlanNoPrefix());
                plan.GetActualConnection().BackupPath = remoteRestorePrefix;

                var n = ((RestoreDiskImagePlanBase)plan).RemoteNotification;
                if (n != null)
                {
                    WriteMessage(StringTable.InjectingNotification());
                    EngineSettings.Instance.NotificationSettings = n;
                }

                WriteMessage(StringTable.SavingPlan());
                EngineSettings.Save(false);
            }

            WriteMessage(StringTable.AddingPlan());
            // The plan is saved and then looked up again by ID. The looked-up instance is the one
            // started and watched.
            PlanManager.SavePlan(plan, true);

            WriteMessage(StringTable.LookingForPlan());
            plan = PlanManager.FindPlan(plan.ID);

            _plan = plan;

            // Check if license has enough resource for executing this plan
            if (!plan.GetActualConnection().IsRestoreOnly)
            {
                WriteMessage(StringTable.CheckingLicense());
                ValidatePlanExecution(plan);
            }
            else
            {
                WriteMessage(StringTable.RestoreOnlyAccount());
            }

            DateTime? lastStatusUpdate = DateTime.Now;
            // Every status change is forwarded to the service and refreshes lastStatusUpdate,
            // which the completion loop uses to detect a stalled run.
            plan.StatusChanged += (s, e) =>
            {
                _UpdateStatus(planStatusClient, (PlanStatus)e.GetStatus(), planIdOption.GetGuidValue());
                lastStatusUpdate = DateTime.Now;
            };

            if (ValidateCanceled(planStatusClient, planId))
            {
                WriteMessage(StringTable.ExecutionCanceled());
                return false;
            }

            // when task executed - plan status will be initialized
            // if plan will not be executed during 30 second - failure
            WriteMessage(StringTable.StartingPlanExecution());
            // Saves a Running status, then clears the in-memory Status, so the wait below can tell
            // when it becomes non-null again after Start.
            plan.Status = new PlanStatus(plan.ID);
            plan.Status.SaveAlways(ExecutionStatus.Running);
            plan.Status = null;

            plan.Start(false, false);
            DateTime executionStarted = DateTime.Now;

            WriteMessage(StringTable.WaitingForPlanStart());
            SpinWait.SpinUntil(() => plan.Status != null, TimeSpan.FromSeconds(30));

            if (plan.Status != null)
            {
                var timedOut = false;

                // waiting for execution while someone not canceled
                WriteMessage(StringTable.WaitingForPlanCompletion());
                // Each poll first checks cancellation and stops the plan if it was cancelled. It
                // finishes when the plan is no longer running or no status change has arrived for
                // over 15 minutes; there is no overall limit. Example: last update at 10:00 and
                // still running at 10:15:05, so timedOut becomes true and the loop ends. The
                // 5-second sleep spaces out the polls.
                SpinWait.SpinUntil(() =>
                {
                    if (ValidateCanceled(planStatusClient, planId))
                    {
                        Log.NoticeFormat(StringTable.PlanCanceled(), plan.Name, plan.ID);
                        plan.Stop(true);
                    }

                    var isRunning = plan.Status.IsRunning;
                    timedOut = DateTime.Now - lastStatusUpdate.GetValueOrDefault(DateTime.Now) > TimeSpan.FromMinutes(15);
                    var done = !isRunning || timedOut;
                    Thread.Sleep(TimeSpan.FromSeconds(5));

                    return done;
                });

                // A stall is sent as a Failed status. Otherwise the status is refreshed from the
                // engine and that is sent.
                if (timedOut)
                {
                    WriteMessage(StringTable.StatusNotUpdated());
                    var timeoutStatus = new PlanStatus(plan.ID) { Description = StringTable.StatusUpdateTimeout(), Mode = ExecutionStatus.Failed };
                    _UpdateStatus(planStatusClient, timeoutStatus, planIdOption.GetGuidValue());
                }
                else
                {
                    WriteMessage(StringTable.RefreshingStatus());
                    plan.RefreshStatus();
                    _UpdateStatus(planStatusClient, (PlanStatus)plan.Status, planIdOption.GetGuidValue());
                }
            }
            else
            {
                // Status never became non-null within 30 seconds, so a Failed status is sent.
                WriteMessage(StringTable.UnableToStartPlan());
                var failedErrorStatus = new PlanStatus(plan.ID) { Description = StringTable.UnableToStartPlan(), Mode = ExecutionStatus.Failed };
                _UpdateStatus(planStatusClient, failedErrorStatus, planIdOption.GetGuidValue());
            }

            // The log upload happens in every outcome that reaches this point.
            _UpdateBackupPlanLog(planStatusClient, plan);
            WriteMessage(StringTable.FinalStatusUpdate());
            // Only Idle counts as success. When the run failed but its status has no error,
            // Restore history records since executionStarted that carry errors are joined into one
            // error, each as path, separator and error, and the status is sent again. Nothing is
            // collected when Status is null.
            var succeed = (plan.Status != null && plan.Status.Mode == ExecutionStatus.Idle);
            if (!succeed && plan.Status != null && plan.Status.Error == null)
            {
                var historyEntries = HistoryQuery.GetRecords(plan.ID, OperationTypes.Restore, true, true, true, executionStarted, new HistoryFieldSet<HistoryFields>());

                if (historyEntries.Any(t => !string.IsNullOrEmpty(t.GetError())))
                {
                    plan.Status.Error = new BaseError(string.Join(StringTable.ErrorListSeparator(),
                        historyEntries.Where(t => !string.IsNullOrEmpty(t.GetError())).Select(t => t.GetPath() + StringTable.PathErrorSeparator() + t.GetError()).ToArray()));
                }
                _UpdateStatus(planStatusClient, (PlanStatus)plan.Status, planIdOption.GetGuidValue());
            }
            return succeed;
        }
        catch (Exception error)
        {
            // The description holds the full exception text, stack trace included.
            planStatusClient.SetFailedStatusText(planIdOption.GetValue(), new SimpleStatus { Description = error.ToString() });
            throw;
        }
    }

    /// <summary>
    /// Returns the service's cancellation flag. Timeouts are logged as warnings and other errors as
    /// errors; both return false, so an unreachable service never stops the run.
    /// </summary>
    private bool ValidateCanceled(RMPlanStatusClient planStatusClient, string planId)
    {
        try
        {
            return planStatusClient.IsPlanCancelled(planId);
        }
        catch (TimeoutException error)
        {
            Log.WarnFormat(StringTable.CancelCheckTimeout(), error.Message);
        }
        catch (Exception error)
        {
            Log.Error(StringTable.CancelCheckFailed(), error);
        }

        return false;
    }

    /// <summary>
    /// Applies the proxy settings, then sends an HTML message whose subject is the whole report,
    /// with recipient and reply-to both set to the same address. Failures go to MessageLog and are
    /// not rethrown.
    /// </summary>
    private void RestoreRemoteReport(string email, string message)
    {
        try
        {
            EngineSettings.Instance.Proxer.ApplyProxy();
            var sender = new EmailSender();
            var emailMessage = new IEmailSender.EmailMessage();
            emailMessage.SetIsHtml(true);
            emailMessage.SetRecipient(email);
            emailMessage.SetReplyTo(email);
            emailMessage.SetSubject(message);
            emailMessage.SetHighPriority(false);
            ((IEmailSender)sender).Send(emailMessage);
        }
        catch (Exception error)
        {
            MessageLog.WriteError(error.Message, new string[0]);
        }
    }

    /// <summary>
    /// Sets the MBS credentials and calls UpdateAccount, stopping at the first attempt that does
    /// not throw. After a failed attempt it waits 10 × (attempt + 1) seconds: with 3 attempts that
    /// is 10, 20 and 30 s, including a wait after the last failure, and then it gives up without
    /// reporting.
    /// </summary>
    private void _Configure(string user, string password, int MBSAttemps)
    {
        for (var attempt = 0; attempt < MBSAttemps; attempt++)
        {
            try
            {
                EngineSettings.Instance.MBSUser = user;
                EngineSettings.Instance.MBSPassword = password;
                var updateAccountResult = MBSWebHelper.UpdateAccount(null, null, null, true);
                // Settings are saved only when the update result asks for it.
                if (updateAccountResult.NeedToSaveSettings)
                {
                    EngineSettings.Save(false);
                }
            }
            catch (Exception error)
            {
                Log.Error(StringTable.MbsWebServiceError(), error);
                Thread.Sleep(TimeSpan.FromSeconds(10 * (attempt + 1)));
                continue;
            }

            break;
        }
    }

    /// <summary>
    /// Stores the user email when one is given and otherwise keeps the existing UserEmail. It sets
    /// the system-image product as default, saves, and activates with the fixed
    /// SystemImageProductKey. The activation message and expiration date are printed, and the
    /// success flag is returned.
    /// </summary>
    private bool ImportAccount(CommandOption user)
    {
        if (!string.IsNullOrEmpty(user.GetValue()))
            LicenseData.Instance.UserEmail = user.GetValue();
        LicenseData.Instance.DefaultProductID = TorbeRo.Backup.Product.Resources.ProductIDSystemImage;
        LicenseData.Instance.Save();

        string productKey = StringTable.SystemImageProductKey();
        string message;
        DateTime? expirationDate;
        bool activated = LicenseService<LicenseProduct>.Instance().Activate(LicenseData.Instance.UserEmail, productKey, string.Empty, false, out message, out expirationDate, StringTable.NoneText());
        WriteFormatted(StringTable.ActivationResult(), LicenseData.Instance.UserEmail, message, expirationDate);
        return activated;
    }

    /// <summary>
    /// Runs a connection test with a job factory chosen by plan type: VM-to-cloud restore, EC2
    /// restore, or the default job. Console output is silenced during the test and restored in
    /// finally. Only InvalidKeyException is caught; other exceptions reach Execute and fail the
    /// run.
    /// </summary>
    private void ValidatePlanExecution(BasePlan plan)
    {
        bool wasSilent = ConsoleOutput.IsSilent();
        try
        {
            ConsoleOutput.SetSilent(true);

            var connection = plan.GetActualConnection();
            var checkResult = new ConnectionTester(connection, null);
            checkResult.SetJobFactory(plan is RestoreVirtualMachinesToCloudPlan
                ? new ConnectionTester.RestoreJobFactory(ConnectionTester.CreateVmRestoreJob)
                : plan is CloudVMRestoreEC2Plan
                    ? new ConnectionTester.RestoreJobFactory(ConnectionTester.CreateEc2RestoreJob)
                    : new ConnectionTester.RestoreJobFactory(ConnectionTester.CreateDefaultJob));
            checkResult.Run(null, null, true);
            new BackupSession(connection, true, false);

            WriteFormatted(StringTable.ActiveAccount(), checkResult.GetResult());
        }
        catch (InvalidKeyException error)
        {
            Log.Error(StringTable.InvalidLicenseKey(), error);
        }
        finally
        {
            ConsoleOutput.SetSilent(wasSilent);
        }
    }

    /// <summary>
    /// Serializes the status to XML and sends it under the GUID string. Execute passes the plan
    /// option as a GUID here but as raw text for cancellation checks. Errors are printed, not
    /// thrown, so a failed update never aborts the run.
    /// </summary>
    private void _UpdateStatus(RMPlanStatusClient planStatusClient, PlanStatus planStatus, Guid id)
    {
        try
        {
            var planStatusXmlString = SerializeHelper<PlanStatus>.ToXmlString(planStatus);
            planStatusClient.SetStatus(id.ToString(), planStatusXmlString);

            WriteFormatted(StringTable.UpdatedStatus(), planStatus.Description, planStatus.Mode.ToString(), (planStatus.Error != null) ? planStatus.Error.Message : StringTable.NoneText());
        }
        catch (Exception error)
        {
            WriteMessage(error.Message);
        }
    }

    /// <summary>
    /// Reads the plan's log file and uploads it, with up to three tries and no delay: the counter
    /// passes at 3, 2 and 1 and stops at 0. All errors are ignored, so a missing log file just
    /// means nothing is uploaded.
    /// </summary>
    private void _UpdateBackupPlanLog(RMPlanStatusClient planStatusClient, BasePlan plan)
    {
        int backupAttempt = 3;
        while (backupAttempt-- > 0)
        {
            try
            {
                var backupLog = FileHelper.ReadText(plan.GetLogFileName());
                planStatusClient.SaveLog(plan.ID.ToString(), backupLog);
                return;
            }
            catch (Exception)
            {
                continue;
            }
        }
    }
}
