/*
 * Main is the console entry point: it settles the argument list, loads engine settings, starts
 * logging and a monitoring sink, then runs one command chosen by the first argument. A
 * "-engineconfigfile <path>" pair is taken out of the arguments and loaded as user engine
 * settings, and "sync", "decrypt" and "version" skip some startup steps. Unless skipped, a license
 * activator check can hand the command line to CommandDispatcher instead. Otherwise command
 * objects register CommandOption words in an OutputWriter table that validates the first word, and
 * a chain of IsCommand tests runs the owning object. Exit code is 0 on the normal path, 1 after a
 * dispatcher handoff or an unhandled exception.
 */
#region

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using App.Resources;
using TorbeRo.Backup.CommandLine.Properties;
using TorbeRo.Backup.Engine;
using TorbeRo.Backup.Engine.Status.Monitoring;
using TorbeRo.Base;

#endregion

// ReSharper disable once CheckNamespace

internal class CommandLineRunner
{
    #region Methods

    private static int Main(string[] args)
    {
        // Set before the try, so every later console write, the error path included, uses UTF-8
        // output.
        Console.OutputEncoding = Encoding.UTF8;

        // Setup and the chosen command alike end in the catch below on an exception, which logs it
        // and returns 1.
        try
        {
            AppInitializer.Initialize();

            try
            {
                // The arguments handed to Main are replaced by the ones EnvironmentManager
                // supplies; if that call throws, the failure and the raw process command line are
                // logged as warnings and Main's own args are kept.
                args = EnvironmentManager.GetArgs();
            }
            catch (Exception ex)
            {
                MessageLog.WriteWarning("CmdLine.Warning.ReadingProvided", new[] { ex.Message });
                MessageLog.WriteWarning("CmdLine.RawCommandLine", new[] { Environment.CommandLine });
            }

            // Example: {"backup", "-engineconfigfile", "c:\e.cfg", "-x"} gives index 1 and file
            // "c:\e.cfg", and after the pair is removed args is {"backup", "-x"}. The test needs
            // the flag past position 0 and a value after it; otherwise engineconfigFile stays
            // empty and args are untouched.
            var indexConfigArg = Array.IndexOf(args, "-engineconfigfile");
            var engineconfigFile = string.Empty;

            if (indexConfigArg > 0 && indexConfigArg + 1 < args.Length)
            {
                engineconfigFile = args.GetValue(indexConfigArg+1).ToString();

                var list = args.ToList();
                // Both removals use the same index because removing the flag shifts its value down
                // into that slot.
                list.RemoveAt(indexConfigArg); list.RemoveAt(indexConfigArg);
                args = list.ToArray(); 

            }

            // The first word is matched ignoring case; decrypt skips launcher protection here and
            // the log start below.
            var isDecrypter = false;
            if (args != null && args.Length > 0 )
                isDecrypter = args[0].ToLowerInvariant() == "decrypt";

            if (!isDecrypter)
            {
                // Protection runs before the user engine settings file below is loaded.
                LicenseManager.ApplicationLauncherProtection();
            }

            // With no path given the user settings load is skipped altogether, so
            // EngineSettings.Instance below holds whatever it already had.
            if (!string.IsNullOrEmpty(engineconfigFile))
            {
                EngineSettings.LoadUserEngineSettings(engineconfigFile);
            }
            // Unlike "decrypt" and "version", "sync" must match exactly, including case.
            var isSyncCommand = false;
            if ((args != null) && (args.Length > 0))
            {
                isSyncCommand = args[0] == "sync";
            }
            var isVersion = false;
            if ((args != null) && (args.Length > 0))
            {
                isVersion = args[0].ToLowerInvariant() == "version";
            }

            if (!isSyncCommand && !isDecrypter)
            {
                // The command-line log file is opened for every command except sync and decrypt.
                // The roll-backup limit and the file name are set before Start; after Start the
                // limit call is repeated with -1, and the logging level is applied last.
                TordaFenLogger.SetMaxSizeRollBackups(EngineSettings.Instance.LogMaxSizeRollBackups);
                TordaFenLogger.LogFileName = EngineSettings.Instance.CommandLineLogFilePath;
                TordaFenLogger.Start(EngineSettings.Instance.LogMaxSizeRollBackups);
                TordaFenLogger.SetMaxSizeRollBackups(-1);
                TordaFenLogger.LoggingLevel = EngineSettings.Instance.LoggingLevel;
                EngineSettings.UIInitWaitNoMoreRequired();

                Log.NoticeFormat("CmdLine.Start", new object[0]);
                // The product version logged is the file version of the executing assembly, read
                // from its location on disk.
                Log.NoticeFormat("CmdLine.Version", new object[] { EngineSettings.ProductName,
                    FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion });

                // The certificate subscription, like logging, happens only when the command is
                // neither sync nor decrypt.
                EngineSettings.Instance.SslCertificateSubscribe();
            }

            // The concatenation has no separators, so the "-silentmode" test below is a substring
            // test over all arguments joined together.
            var commandLine = string.Concat(args);
            // A network command is one carrying "-proxyhost"; the HTTP trace variant needs
            // "-httpTraceLog" as well, and it only changes which sink is registered below.
            var isNetCommands = args.Contains("-proxyhost") || args.Contains("-proxyhost");
            var httpMiniLog = isNetCommands && args.Contains("-httpTraceLog");
            if (!isSyncCommand)
            {
                // Every command except sync gets a SystemMessage sink added to PlanManager: with
                // the HTTP trace it writes "<ApplicationName>.httpTrace.log" using HttpMiniLog
                // events, otherwise ApplicationName plus the monitoring postfix using PrettyLog
                // events.
                var socket = new SystemMessage(httpMiniLog
                    ? EngineSettings.ApplicationName + ".httpTrace.log"
                    : EngineSettings.ApplicationName + CommandMonitoring.PostfixMonitoringLog,
                    httpMiniLog
                        ? CallBackEventTypes.HttpMiniLog
                        : CallBackEventTypes.PrettyLog, false);
                PlanManager.Add(socket);
            }

            // The start banner is skipped for silent runs, network commands and sync.
            if (!commandLine.Contains("-silentmode") && !isNetCommands && !isSyncCommand)
            {
                Console.WriteLine(Resources.strCommandLineStarted, EngineSettings.ProductName);
            }
            // -silentmode is Main's word: once read, the command gets the arguments without it.
            args = args.Where(arg => arg != "-silentmode").ToArray();

            // sync, decrypt and version skip the activator check. When BackupPresent reports
            // false, the arguments, already free of "-silentmode" and the config pair, go to a
            // CommandDispatcher with the service name it returned, and Main returns 1 without
            // building the command table below.
            if (!isSyncCommand && !isDecrypter && !isVersion)
            {
                string serviceName;
                bool machineBackupMigrated;
                if (!((ILicenseActivator)LicenseProduct.GetLicenseActivator()).BackupPresent(out serviceName, out machineBackupMigrated))
                {
                    var dispatcher = new CommandDispatcher();

                    dispatcher.CreateCommandWord();

                    dispatcher.Dispatch(serviceName, args);
                    return 1;
                }
            }


            // Each command object builds its CommandOption with CreateCommandWord and, unless an
            // edition test says otherwise, adds it to this table; the object itself stays in a
            // local so the dispatch chain can call it later.
            var commands = new OutputWriter();
            commands.SetDescription(string.Format(Resources.strCommandsHelp, EngineSettings.ProductName));

            var backupTask = new BackupTask();
            var backupTaskItem = backupTask.CreateCommandWord();
            commands.Add(backupTaskItem);

            var backupListCommand = new BackupListCommand();
            var backupList = backupListCommand.CreateCommandWord();
            commands.Add(backupList);

            var restoreFilesCommand = new RestoreFilesCommand();
            var restoreFiles = restoreFilesCommand.CreateCommandWord();
            commands.Add(restoreFiles);

            var deleteFilesCommand = new DeleteFilesCommand();
            var deleteFiles = deleteFilesCommand.CreateCommandWord();
            commands.Add(deleteFiles);

            var planCommand = new PlanCommandBase();
            var plan = planCommand.CreateCommandWord();
            commands.Add(plan);

            var savePlanCommand = new SavePlanCommand();
            var savePlan = savePlanCommand.CreateCommandWord();
            commands.Add(savePlan);

            var restoreCommand = new RestoreCommand();
            var restore = restoreCommand.CreateCommandWord();
            commands.Add(restore);

            var restorePlanCommand = new RestorePlanCommand();
            var restorePlan = restorePlanCommand.CreateCommandWord();
            commands.Add(restorePlan);

            // These two words are built even when the edition lacks image support; only their Add
            // depends on it, so they are never null in the dispatch chain.
            var createImagePlanCommand = new CreateImagePlanCommand();
            var createImagePlan = createImagePlanCommand.CreateCommandWord();
            var backupDiskImageCommand = new BackupDiskImageCommand();
            var backupDiskImage = backupDiskImageCommand.CreateCommandWord();
            if (EditionInfo.SupportsImageBased())
            {
                commands.Add(createImagePlan);
                commands.Add(backupDiskImage);
            }

            // Words that depend on the edition are left null when it lacks the feature, and the
            // dispatch chain tests them against null before calling IsCommand.
            var simpleCommand = new SimpleCommandBase();
            CommandOption simple = null;
            if (EditionInfo.SupportsImageBased())
            {
                simple = simpleCommand.CreateCommandWord();
                commands.Add(simple);
            }

            var databaseBackupCommand = new DatabaseBackupCommand();
            CommandOption databaseBackup = null;
            var databaseBackupTask = new DatabaseBackupTask();
            CommandOption databaseTask = null;
            var restoreDatabaseTask = new RestoreDatabaseTask();
            CommandOption restoreDatabase = null;
            // All three database words are added together or not at all, depending on
            // SupportsDatabase.
            if (EditionInfo.SupportsDatabase())
            {
                databaseBackup = databaseBackupCommand.CreateCommandWord();
                commands.Add(databaseBackup);
                databaseTask = databaseBackupTask.CreateCommandWord();
                commands.Add(databaseTask);
                restoreDatabase = restoreDatabaseTask.CreateCommandWord();
                commands.Add(restoreDatabase);
            }

            var deleteBackupPlanCommand = new DeleteBackupPlanCommand();
            var deleteBackupPlan = deleteBackupPlanCommand.CreateCommandWord();
            commands.Add(deleteBackupPlan);

            var planDetailsWriter = new PlanDetailsWriter();
            var planDetails = planDetailsWriter.CreateCommandWord();
            commands.Add(planDetails);

            var planManagementCommand = new PlanManagementCommand();
            var planManagement = planManagementCommand.CreateCommandWord();
            commands.Add(planManagement);

            // This SettingsPage serves the plain settings word, which the dispatch chain handles
            // with ApplyAdvancedMode(true, ...).
            var settingsPage = new SettingsPage();
            var settings = settingsPage.CreateCommandWord();
            commands.Add(settings);

            // A second SettingsPage builds the advanced word, and dispatch calls ParseArguments on
            // this instance, not the first. The word is built for every edition but listed only
            // when SupportsSettings is true.
            var advancedSettingsPage = new SettingsPage();
            var advancedSettings = advancedSettingsPage.CreateAdvancedCommandWord();
            if (EditionInfo.SupportsSettings())
            {
                commands.Add(advancedSettings);
            }

            var adminCommandRunner = new AdminCommandRunner();
            var admin = adminCommandRunner.CreateCommandWord();
            commands.Add(admin);

            var backupPlanCommand = new BackupPlanCommand();
            var backupPlan = backupPlanCommand.CreateCommandWord();
            commands.Add(backupPlan);

            var resetSettingsCommand = new ResetSettingsCommand();
            var resetSettings = resetSettingsCommand.CreateCommandWord();
            commands.Add(resetSettings);

            var backupPrefixesCommand = new BackupPrefixesCommand();
            var backupPrefixes = backupPrefixesCommand.CreateCommandWord();
            commands.Add(backupPrefixes);

            var consoleManagementCommand = new ConsoleManagementCommand();
            var consoleManagement = consoleManagementCommand.CreateCommandWord();
            commands.Add(consoleManagement);

            var networkCredentialsListCommand = new NetworkCredentialsListCommand();
            var networkCredentialsList = networkCredentialsListCommand.CreateCommandWord();
            commands.Add(networkCredentialsList);

            var addNetworkCredentialsCommand = new AddNetworkCredentialsCommand();
            var addNetworkCredentials = addNetworkCredentialsCommand.CreateCommandWord();
            commands.Add(addNetworkCredentials);

            var deleteNetworkCredentialsCommand = new DeleteNetworkCredentialsCommand();
            var deleteNetworkCredentials = deleteNetworkCredentialsCommand.CreateCommandWord();
            commands.Add(deleteNetworkCredentials);

            var connectionLookup = new ConnectionLookup();
            var connection = connectionLookup.CreateCommandWord();
            commands.Add(connection);

            // Account creation is listed unless the edition is managed and disallows it; otherwise
            // addAccount stays null and its branch is skipped.
            CommandOption addAccount = null;
            var addAccountCommand = new AddAccountCommand();
            if (!EditionInfo.IsManaged() || EditionInfo.AllowsAccountCreation())
            {
                addAccount = addAccountCommand.CreateCommandWord();
                commands.Add(addAccount);
            }

            var editMbsAccountCommand = new EditMbsAccountCommand();
            var editAccountCommand = new EditAccountCommand();
            // The same word slot holds either the managed or the plain edit word; the dispatch
            // branch checks IsManaged again to pick the object, so both tests must stay in step.
            var editAccount = EditionInfo.IsManaged()
                ? editMbsAccountCommand.CreateCommandWord()
                : editAccountCommand.CreateCommandWord();
            commands.Add(editAccount);

            var deleteAccountCommand = new DeleteAccountCommand();
            var deleteAccount = deleteAccountCommand.CreateCommandWord();
            // deleteAccount is always built but listed only outside managed editions; its dispatch
            // branch has no edition test of its own.
            if (!EditionInfo.IsManaged())
            {
                commands.Add(deleteAccount);
            }

            var listPathsCommand = new ListPathsCommand();
            var listPaths = listPathsCommand.CreateCommandWord();
            var resetLicenseCommand = new ResetLicenseCommand();
            var resetLicense = resetLicenseCommand.CreateCommandWord();
            var licenseInfoCommand = new LicenseInfoCommand();
            var licenseInfo = licenseInfoCommand.CreateCommandWord();
            // listPaths and resetLicense are listed only with licensing, while licenseInfo is
            // always listed. Their dispatch branches repeat the licensing test and add a
            // non-managed test.
            if (EditionInfo.HasLicensing())
            {
                commands.Add(listPaths);
                commands.Add(resetLicense);
            }
            commands.Add(licenseInfo);

            var removeCommand = new RemoveCommand();
            var remove = removeCommand.CreateCommandWord();
            commands.Add(remove);

            var restartAppCommand = new RestartAppCommand();
            var restartApp = restartAppCommand.CreateCommandWord();
            // Listed only outside managed editions; its dispatch branch repeats the same test.
            if (!EditionInfo.IsManaged())
            {
                commands.Add(restartApp);
            }

            CommandOption recovery = null;
            var recoveryCommand = new RecoveryCommand();
            CommandOption backup = null;
            var backupCommand = new BackupCommand();
            CommandOption diskImageRestore = null;
            var diskImageRestorer = new DiskImageRestorer();
            CommandOption diskDump = null;
            var diskDumpCommand = new DiskDumpCommand();
            // The four image-based recovery, backup, restore and dump words stay null unless
            // SupportsImageBased is true.
            if (EditionInfo.SupportsImageBased())
            {
                recovery = recoveryCommand.CreateCommandWord();
                commands.Add(recovery);
                backup = backupCommand.CreateCommandWord();
                commands.Add(backup);
                diskImageRestore = diskImageRestorer.CreateCommandWord();
                commands.Add(diskImageRestore);
                diskDump = diskDumpCommand.CreateCommandWord();
                commands.Add(diskDump);
            }

            // version is always listed; an earlier check already spared it the activator test.
            var versionCommand = new VersionCommand();
            var version = versionCommand.CreateCommandWord();
            commands.Add(version);

            CommandOption diskList = null;
            var diskListCommand = new DiskListCommand();
            CommandOption listDisks = null;
            var listDisksCommand = new ListDisksCommand();
            CommandOption listBackups = null;
            var listBackupsCommand = new ListBackupsCommand();
            CommandOption deleteDiskImage = null;
            var deleteDiskImageCommand = new DeleteDiskImageCommand();
            CommandOption diskImageBackup = null;
            var diskImageBackupJob = new DiskImageBackupJob();
            // Five more image-based words, each null when the edition lacks image support.
            if (EditionInfo.SupportsImageBased())
            {
                diskList = diskListCommand.CreateCommandWord();
                commands.Add(diskList);
                listDisks = listDisksCommand.CreateCommandWord();
                commands.Add(listDisks);
                listBackups = listBackupsCommand.CreateCommandWord();
                commands.Add(listBackups);
                deleteDiskImage = deleteDiskImageCommand.CreateCommandWord();
                commands.Add(deleteDiskImage);
                diskImageBackup = diskImageBackupJob.CreateCommandWord();
                commands.Add(diskImageBackup);
            }

            var databaseCommand = new DatabaseCommand();
            var database = databaseCommand.CreateCommandWord();
            commands.Add(database);

            var planCopyCommand = new PlanCopyCommand();
            var planCopy = planCopyCommand.CreateCommandWord();
            commands.Add(planCopy);

            var accountUpdateCommand = new AccountUpdateCommand();
            var accountUpdate = accountUpdateCommand.CreateCommandWord();
            commands.Add(accountUpdate);

            var diagnosticEmailSender = new DiagnosticEmailSender();
            var diagnosticEmail = diagnosticEmailSender.CreateCommandWord();
            commands.Add(diagnosticEmail);

            var supportLogUploader = new SupportLogUploader();
            var supportLog = supportLogUploader.CreateCommandWord();
            commands.Add(supportLog);

            var statusCommand = new StatusCommand();
            var status = statusCommand.CreateCommandWord();
            commands.Add(status);

            var savePlansTask = new SavePlansTask();
            var savePlans = savePlansTask.CreateCommandWord();
            commands.Add(savePlans);

            var machineNameMigrationJob = new MachineNameMigrationJob();
            var machineNameMigration = machineNameMigrationJob.CreateCommandWord();
            commands.Add(machineNameMigration);

            // One AppCommandHandler supplies three words, and the dispatch chain maps them to
            // ParseArguments, HandleArguments and RestartRmService respectively.
            var appCommandHandler = new AppCommandHandler();
            var appCommand = appCommandHandler.CreateCommandWord();
            commands.Add(appCommand);
            var appArguments = appCommandHandler.CreateArgumentsCommandWord();
            commands.Add(appArguments);
            var restartRm = appCommandHandler.CreateRestartRmCommandWord();
            commands.Add(restartRm);

            // AccountUpdateCommand likewise owns two words: its plain word goes to ParseArguments
            // and this arguments word to HandleArguments.
            var accountUpdateHandler = accountUpdateCommand.CreateArgumentsCommandWord();
            commands.Add(accountUpdateHandler);

            var engineInfoCommand = new EngineInfoCommand();
            var engineInfo = engineInfoCommand.CreateCommandWord();
            commands.Add(engineInfo);

            // The help option is named through StringTable and added last; it has no dispatch
            // branch because the help test below handles it.
            var help = CommandBase.CreateHelpOption(StringTable.HelpCommandName());
            commands.Add(help);

            commands.SetShowCommandWithoutHelp(false);

            // && binds tighter than ||, so help is printed when there are no arguments, or when
            // the first word is valid and resolves to the help option.
            if (args.Length == 0 || commands.IsValidArgument(args[0]) && commands.FindCommand(args[0]) == help)
            {
                Console.WriteLine(commands.GetHelpText());

                return 0;
            }

            // An unknown first word prints an error message yet still returns exit code 0.
            if (!commands.IsValidArgument(args[0]))
            {
                Console.WriteLine(Resources.strUnexpectedArgument, args[0]);
                return 0; 
            }
            // The word names the command whose name it matches in case first (command words that
            // differ only in case are different commands); the branches below match ignoring case.
            args[0] = commands.FindCommand(args[0]).Name;

            // arguments is the command's own list, args without the command word; each branch
            // passes a fresh array made from it.
            var arguments = new List<string>(args);
            arguments.RemoveAt(0);

            // The full command line, command word first, is logged before dispatch.
            if (args.Length > 0)
                Log.InfoFormat("CmdLine.Command", String.Join(" ", args));
            // The first branch whose word matches args[0] runs and the chain ends there. If no
            // branch matches, nothing runs and Main still logs the exit and returns 0.
            if (settings.IsCommand(args[0]))
            {
                settingsPage.ApplyAdvancedMode(true, arguments.ToArray());
            }
            else if (diskList != null && diskList.IsCommand(args[0]))
            {
                diskListCommand.Run(arguments.ToArray());
            }
            else if (listDisks != null && listDisks.IsCommand(args[0]))
            {
                listDisksCommand.Run(arguments.ToArray());
            }
            else if (listBackups != null && listBackups.IsCommand(args[0]))
            {
                listBackupsCommand.Run(arguments.ToArray());
            }
            else if (deleteDiskImage != null && deleteDiskImage.IsCommand(args[0]))
            {
                deleteDiskImageCommand.Run(arguments.ToArray());
            }
            else if (diskImageBackup != null && diskImageBackup.IsCommand(args[0]))
            {
                diskImageBackupJob.Run(arguments.ToArray());
            }
            else if (plan.IsCommand(args[0]))
            {
                planCommand.Run(arguments.ToArray());
            }
            else if (savePlan.IsCommand(args[0]))
            {
                savePlanCommand.Run(arguments.ToArray());
            }
            else if (createImagePlan != null && createImagePlan.IsCommand(args[0]))
            {
                createImagePlanCommand.Run(arguments.ToArray());
            }
            else if (backupDiskImage != null && backupDiskImage.IsCommand(args[0]))
            {
                backupDiskImageCommand.Run(arguments.ToArray());
            }
            else if (databaseBackup != null && databaseBackup.IsCommand(args[0]))
            {
                databaseBackupCommand.Run(arguments.ToArray());
            }
            else if (databaseTask != null && databaseTask.IsCommand(args[0]))
            {
                databaseBackupTask.Run(arguments.ToArray());
            }
            else if (restore.IsCommand(args[0]))
            {
                restoreCommand.Run(arguments.ToArray());
            }
            else if (restorePlan.IsCommand(args[0]))
            {
                restorePlanCommand.Run(arguments.ToArray());
            }
            else if (simple != null && simple.IsCommand(args[0]))
            {
                simpleCommand.Run(arguments.ToArray());
            }
            else if (restoreDatabase != null && restoreDatabase.IsCommand(args[0]))
            {
                restoreDatabaseTask.Run(arguments.ToArray());
            }
            else if (deleteBackupPlan.IsCommand(args[0]))
            {
                deleteBackupPlanCommand.Run(arguments.ToArray());
            }
            else if (planDetails.IsCommand(args[0]))
            {
                planDetailsWriter.Run(arguments.ToArray());
            }
            else if (version != null && version.IsCommand(args[0]))
            {
                // version, like several commands below, is started through ParseArguments instead
                // of Run.
                versionCommand.ParseArguments(arguments.ToArray());
            }
            else if (recovery != null && recovery.IsCommand(args[0]))
            {
                recoveryCommand.Run(arguments.ToArray());
            }
            else if (diskImageRestore != null && diskImageRestore.IsCommand(args[0]))
            {
                diskImageRestorer.ParseArguments(arguments.ToArray());
            }
            else if (diskDump != null && diskDump.IsCommand(args[0]))
            {
                diskDumpCommand.ParseArguments(arguments.ToArray());
            }
            else if (backup != null && backup.IsCommand(args[0]))
            {
                backupCommand.ParseArguments(arguments.ToArray());
            }
            else if (backupTaskItem.IsCommand(args[0]))
            {
                backupTask.Run(arguments.ToArray());
            }
            else if (restoreFiles.IsCommand(args[0]))
            {
                restoreFilesCommand.Run(arguments.ToArray());
            }
            else if (resetSettings != null && resetSettings.IsCommand(args[0]))
            {
                resetSettingsCommand.ParseArguments(arguments.ToArray());
            }
            else if (backupPlan != null && backupPlan.IsCommand(args[0]))
            {
                backupPlanCommand.Run(arguments.ToArray());
            }
            else if (backupPrefixes != null && backupPrefixes.IsCommand(args[0]))
            {
                backupPrefixesCommand.Run(arguments.ToArray());
            }
            else if (consoleManagement != null && consoleManagement.IsCommand(args[0]))
            {
                consoleManagementCommand.Run(arguments.ToArray());
            }
            else if (addNetworkCredentials != null && addNetworkCredentials.IsCommand(args[0]))
            {
                addNetworkCredentialsCommand.Run(arguments.ToArray());
            }
            else if (deleteNetworkCredentials != null && deleteNetworkCredentials.IsCommand(args[0]))
            {
                deleteNetworkCredentialsCommand.Run(arguments.ToArray());
            }
            else if (addAccount != null && addAccount.IsCommand(args[0]))
            {
                addAccountCommand.Run(arguments.ToArray());
            }
            else if (editAccount.IsCommand(args[0]))
            {
                // Repeats the edition test used when the word was built, so the object that made
                // editAccount is the one that runs.
                if (EditionInfo.IsManaged())
                {
                    editMbsAccountCommand.Run(arguments.ToArray());
                }
                else
                {
                    editAccountCommand.Run(arguments.ToArray());
                }
            }
            else if (deleteAccount.IsCommand(args[0]))
            {
                deleteAccountCommand.Run(arguments.ToArray());
            }
            else if (database.IsCommand(args[0]))
            {
                databaseCommand.Run(arguments.ToArray());
            }
            else if (deleteFiles.IsCommand(args[0]))
            {
                deleteFilesCommand.Run(arguments.ToArray());
            }
            else if (backupList.IsCommand(args[0]))
            {
                backupListCommand.Run(arguments.ToArray());
            }
            else if (planManagement.IsCommand(args[0]))
            {
                planManagementCommand.Run(arguments.ToArray());
            }
            else if (networkCredentialsList.IsCommand(args[0]))
            {
                networkCredentialsListCommand.Run(arguments.ToArray());
            }
            else if (connection.IsCommand(args[0]))
            {
                connectionLookup.Run(arguments.ToArray());
            }
            else if (!EditionInfo.IsManaged() && EditionInfo.HasLicensing() && listPaths.IsCommand(args[0]))
            {
                listPathsCommand.Run(arguments.ToArray());
            }
            else if (!EditionInfo.IsManaged() && EditionInfo.HasLicensing() && resetLicense.IsCommand(args[0]))
            {
                resetLicenseCommand.Run(arguments.ToArray());
            }
            else if (licenseInfo.IsCommand(args[0]))
            {
                licenseInfoCommand.Run(arguments.ToArray());
            }
            else if (remove.IsCommand(args[0]))
            {
                removeCommand.Run(arguments.ToArray());
            }
            else if (!EditionInfo.IsManaged() && restartApp.IsCommand(args[0]))
            {
                restartAppCommand.Run(arguments.ToArray());
            }
            else if (supportLog.IsCommand(args[0]))
            {
                supportLogUploader.ParseArguments(arguments.ToArray());
            }
            else if (diagnosticEmail.IsCommand(args[0]))
            {
                diagnosticEmailSender.ParseArguments(arguments.ToArray());
            }
            else if (status.IsCommand(args[0]))
            {
                statusCommand.ParseArguments(arguments.ToArray());
            }
            else if (advancedSettings.IsCommand(args[0]))
            {
                advancedSettingsPage.ParseArguments(arguments.ToArray());
            }
            else if (savePlans.IsCommand(args[0]))
            {
                savePlansTask.Run(arguments.ToArray());
            }
            else if (machineNameMigration.IsCommand(args[0]))
            {
                machineNameMigrationJob.Run(arguments.ToArray());
            }
            else if (appCommand != null && appCommand.IsCommand(args[0]))
            {
                appCommandHandler.ParseArguments(arguments.ToArray());
            }
            else if (appArguments != null && appArguments.IsCommand(args[0]))
            {
                appCommandHandler.HandleArguments(arguments.ToArray());
            }
            else if (restartRm != null && restartRm.IsCommand(args[0]))
            {
                appCommandHandler.RestartRmService(arguments.ToArray());
            }
            else if (accountUpdateHandler != null && accountUpdateHandler.IsCommand(args[0]))
            {
                accountUpdateCommand.HandleArguments(arguments.ToArray());
            }
            else if (engineInfo.IsCommand(args[0]))
            {
                engineInfoCommand.Run(arguments.ToArray());
            }
            else if (planCopy.IsCommand(args[0]))
            {
                planCopyCommand.Run(arguments.ToArray());
            }
            else if (accountUpdate.IsCommand(args[0]))
            {
                accountUpdateCommand.ParseArguments(arguments.ToArray());
            }
            else if (admin.IsCommand(args[0]))
            {
                adminCommandRunner.Run(arguments.ToArray());
            }

            // The exit is logged with the command word whether or not a branch ran.
            if (args.Length > 0)
                Log.InfoFormat("CmdLine.ExitCommand", args[0]);

            // 0 here covers every dispatched command; a failure reaches the caller only as an
            // exception through the catch.
            return 0;
        }
        catch (Exception ex)
        {
            // The exception goes to the log with the unhandled-error message and its text to
            // MessageLog; FlushOutput is called before exiting with 1.
            Log.ErrorFormat(StringTable.UnhandledErrorMessage(), ex);
            MessageLog.WriteError(StringTable.UnhandledErrorMessage(), new[] { ex.Message });
            CommandBase.FlushOutput();
            return 1;
        }
    }

    #endregion
}
