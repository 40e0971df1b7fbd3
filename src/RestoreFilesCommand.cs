/*
 * Restores chosen files and folders from a backup account as a command-line command. CanExecute
 * finds the account by name and stores it in TargetAccount, which OnExecute relies on. OnExecute
 * then opens a session, resolves each selection path as a file or a folder, sets up a RestoreJob
 * from the options, runs it and prints its status. Along the way OnExecute and OnItemRestoreFailed
 * fill the shared RestoreOutput object. WriteRestoreSummary serializes RestoreOutput and then
 * clears it, but only when structured output is on.
 */
using System;
using System.Collections.Generic;
using System.Text;
using App.Resources;
using TorbeRo.Backup.CommandLine.Output;
using TorbeRo.Backup.Engine;
using TorbeRo.Backup.Engine.Cloud.Connection;

public class RestoreFilesCommand : FileRestoreCommandBase
{
    /// <summary>
    /// Each call builds a new option, with two extra aliases, and replaces the one stored in
    /// CommandWord.
    /// </summary>
    public CommandOption CreateCommandWord()
    {
        this.CommandWord = new CommandOption(StringTable.AccountSwitch(), StringTable.RestoreAccountDescription()); 
        this.CommandWord.GetAliases().Add(StringTable.CachedString410()); 
        this.CommandWord.GetAliases().Add(StringTable.AccountSwitchLongForm()); 
        return this.CommandWord;
    }

    protected override string GetCommandName()
    {
        return StringTable.RestoreCommandTitle(); 
    }

    protected override bool CanExecute()
    {
        // Called before the account lookup here and before the session is opened in OnExecute.
        EngineSettings.Instance.Proxer.ApplyProxy(); 
        this.TargetAccount = FindAccountByName(this.AccountNameOption); 
        // A missing account ends the check: buffered output is flushed and false is returned, so
        // base.CanExecute is never reached.
        if (this.TargetAccount == null) { CommandBase.FlushOutput(); return false; }

        return base.CanExecute();
    }

    /// <summary>
    /// The early returns below (connection error, nothing found, destination not created, bad point
    /// in time) skip WriteRestoreSummary at the end, so no JSON/XML summary is written in those
    /// cases.
    /// </summary>
    protected override void OnExecute() {
        this.RestoreOutput.Account.Name = this.TargetAccount.DisplayName; 
        this.RestoreOutput.Account.ID = this.TargetAccount.ID; 
        // The path is not set on TargetAccount itself. It is set on the object returned by Clone,
        // and that object then becomes TargetAccount. RestoreOutput.Account was filled just above,
        // from the account as it was before this swap.
        if (this.PathOption.IsSpecified()) { BaseConnection baseConnection = this.TargetAccount.Clone(); baseConnection.BackupPath = this.PathOption.GetValue(); 
        this.TargetAccount = baseConnection; } 
        BackupSession session = new BackupSession(this.TargetAccount, true, false);
        try {
            // If IsValid returns false, no success text is recorded and the restore still goes on.
            // Only an exception from the connection ends the command here.
            if (((BackupTarget)session).GetConnection().IsValid()) {
                RestoreOutput.Account.Connection = StringTable.ConnectionSuccessText();
                WriteMessage(StringTable.ConnectionSuccessMessage());
            }
        } catch (Exception ex) {
            MessageLog.WriteError(StringTable.ConnectionErrorFormat(), new string[] { ex.Message });
            CommandBase.FlushOutput(); 
            return; 
        }
        // Each selection path is tried as a file first, and only tried as a folder if FindFile
        // returns null. A path that matches neither is added to NotFoundList with a warning, and
        // the loop moves on. Example: selections "a.txt" (a file) and "x" (missing) give Files =
        // [a.txt], Folders = [] and NotFound = [x].
        List<FileItem> files = new List<FileItem>(); List<FolderItem> folders = new List<FolderItem>(); 
        if (this.SelectionOption.IsSpecified())
            foreach (string path in this.SelectionOption.GetValues())
            {
                FileItem file = session.FindFile(path); 
                if (file != null) { files.Add(file); this.RestoreOutput.RestoreList.Files.Add(path); 
                base.WriteFormatted(StringTable.FileFoundFormat(), new object[1] { (object)path }); 
                continue; } 
                FolderItem folder = session.GetFolder(path); if (folder != null) { folders.Add(folder); this.RestoreOutput.RestoreList.Folders.Add(path); 
                base.WriteFormatted(StringTable.FolderFoundFormat(), new object[1] { (object)path }); 
                continue; } 
                this.RestoreOutput.NotFoundList.Items.Add(path); 
                MessageLog.WriteWarning(StringTable.ItemNotFoundFormat(), new string[1] { path }); 
            } 
        // The check reads the RestoreOutput lists, which grow in step with the local files and
        // folders lists. Without a selection option both lists stay empty. Example: three paths,
        // none found, gives an error that reports "3".
        if (this.RestoreOutput.RestoreList.Files.Count == 0 && this.RestoreOutput.RestoreList.Folders.Count == 0) { 
            MessageLog.WriteError(StringTable.NothingToRestoreFormat(), new string[1] { this.RestoreOutput.NotFoundList.Items.Count.ToString() }); 
            CommandBase.FlushOutput(); 
            return; 
        } 
        RestoreJob job = new RestoreJob(); 
        job.AddFolders(folders); job.AddFiles(files); 
        using (job)
        {
            job.AddItemFailedHandler((EventHandler<ItemErrorEventArgs>) this.OnItemRestoreFailed); 
            // Overwrite starts as true, and each option below can only turn it off. If both
            // skip-existing and only-new are given, the only-new block runs second: it sets
            // SkipExistingFiles back to false and RestoreOnlyNewFiles to true.
            job.SetOverwrite(true); 
            if (this.SkipExistingOption.IsSpecified()) { job.SetOverwrite(false); 
            // The value printed is !GetOverwrite(), which is true at this point because overwrite
            // was just turned off.
            base.WriteFormatted(StringTable.CachedString608(), new object[1] { 
            (object) !job.GetOverwrite() }); 
            this.RestoreOutput.Properties.SkipExistingFiles = true; } 
            if (this.OnlyNewFilesOption.IsSpecified()) { job.SetOverwrite(false); 
            job.SetOnlyNewFiles(true); 
            WriteMessage(StringTable.CachedString611()); 
            this.RestoreOutput.Properties.SkipExistingFiles = false; 
            this.RestoreOutput.Properties.RestoreOnlyNewFiles = true; 
            } 
            if (this.EncryptionPasswordOption.IsSpecified()) { 
                job.SetDecryptionPassword(this.EncryptionPasswordOption.GetValue()); WriteMessage(StringTable.CachedString525()); 
                // The output records a mask string in place of the password that was passed to the
                // job.
                this.RestoreOutput.Properties.DecryptionPassword = StringTable.DecryptionPasswordMask(); 
            } 
            if (this.NtfsPermissionsOption.IsSpecified()) { job.SetRestoreNtfsPermissions(this.NtfsPermissionsOption.GetBoolValue());
             // The output value is read back from the job rather than from the option. Without the
             // option, the job's own default is left alone.
             this.RestoreOutput.Properties.RestoreNTFSPermission = job.GetRestoreNtfsPermissions(); } 
            // Restoring to the original location is the default. Only a destination outside the
            // two listed values turns it off below.
            job.SetRestoreToOriginalLocation(true); this.RestoreOutput.Properties.RestoreToOriginalLocation = true; 
            if (this.DestinationOption.IsSpecified())
                if (this.DestinationOption.IsOneOf(new string[] { StringTable.CachedString603(), StringTable.CachedString522() })) { 
                WriteMessage(StringTable.CachedString604()); } 
                else { 
                    // A missing destination directory is created. If creation fails, the path and
                    // the exception message are logged and the method returns inside the using
                    // block, so the job is disposed and never run.
                    if (!DirectoryHelper.Exists(this.DestinationOption.GetValue())) 
                    { try { DirectoryHelper.Create(this.DestinationOption.GetValue()); } 
                    catch (Exception ex) { 
                        MessageLog.WriteError(StringTable.CachedString605(), new string[2] { this.DestinationOption.GetValue(), ex.Message }); CommandBase.FlushOutput(); 
                        return; } } job.SetRestoreToOriginalLocation(false); job.SetDestination(this.DestinationOption.GetValue()); this.RestoreOutput.Properties.RestoreToOriginalLocation = false; this.RestoreOutput.Properties.Destination = job.GetDestination(); base.WriteFormatted(StringTable.CachedString606(), new object[1] { (object) this.DestinationOption.GetValue() }); }
            // DateTime.MaxValue is the default point in time, and it is also used when the option
            // matches either listed value. Any other value goes through DateTime.TryParse with the
            // current culture. A value that does not parse logs the message joined with the raw
            // text and returns before Run.
            job.SetPointInTime(DateTime.MaxValue); this.RestoreOutput.Properties.RestoreToPointInTime = DateTime.MaxValue;
            if (this.pointInTime.IsSpecified())
                if (this.pointInTime.IsOneOf(new string[] { StringTable.CachedString520(), StringTable.CachedString522() })) { job.SetPointInTime(DateTime.MaxValue); 
                this.RestoreOutput.Properties.RestoreToPointInTime = DateTime.MaxValue; }
                else if (DateTime.TryParse(this.pointInTime.GetValue(), out DateTime result)) { job.SetPointInTime(result); 
                this.RestoreOutput.Properties.RestoreToPointInTime = result; }
                else { MessageLog.WriteError(StringTable.InvalidPointInTimeMessage() + this.pointInTime.GetValue(), new string[0]); 
                CommandBase.FlushOutput(); 
                return; }
            // Run happens only after every setting above is applied. The status is read several
            // times afterwards.
            job.Run(); WriteMessage(StringTable.RestoreCompletedMessage());
            base.WriteFormatted(StringTable.DataSizeFormat(), new object[1] { FilterFormatter.Format(job.GetStatus().DataSize) });
            base.WriteFormatted(StringTable.SpeedFormat(), new object[1] { FilterFormatter.Format(job.GetStatus().Speed) });
            // The restored-file count shown and recorded is taken from UploadedFileCount.
            base.WriteFormatted(StringTable.RestoredFileCountFormat(), new object[1] { job.GetStatus().UploadedFileCount });
            this.RestoreOutput.DownloadResult.DataSize = job.GetStatus().DataSize;
            this.RestoreOutput.DownloadResult.Speed = job.GetStatus().Speed;
            this.RestoreOutput.DownloadResult.RestoredFileCount = job.GetStatus().UploadedFileCount;
            // The skip count is printed and recorded only when it is above zero. Otherwise
            // DownloadResult.ExistingFilesSkipCount keeps its prior value.
            if (job.GetStatus().ExistingFilesSkipCount > 0) { 
                base.WriteFormatted(StringTable.SkippedFileCountFormat(), new object[1] { (object) job.GetStatus().ExistingFilesSkipCount });
                this.RestoreOutput.DownloadResult.ExistingFilesSkipCount = job.GetStatus().ExistingFilesSkipCount; }
            base.WriteFormatted(StringTable.FailedFileCountFormat(), new object[1] { (object) job.GetStatus().FailedFileCount }); 
            this.RestoreOutput.DownloadResult.FailedFileCount = job.GetStatus().FailedFileCount; 
        }
        // Reached only when the using block finishes without an early return.
        WriteRestoreSummary();
    }

    /// <summary>
    /// Registers the plan-template options on the option writer; EncryptionPasswordOption carries
    /// the decryption password and is masked.
    /// </summary>
    protected override void InitializeCommand()
    {
        PlanFactory factory = new PlanFactory(); 
        // The account-name option comes from the Verify template and the account-id option from
        // the Cleanup template. Each one is added to the output writer right after it is created.
        this.AccountNameOption = factory.GetPlanTemplate(PlanFactory.PlanKind.Verify); 
        GetOutputWriter().Add(this.AccountNameOption); 
        this.AccountIdOption = factory.GetPlanTemplate(PlanFactory.PlanKind.Cleanup);
        GetOutputWriter().Add(this.AccountIdOption); 
        AddRestorePlanOptions(); 
        this.deletePlan.SetEnabled(false); 
        AddFileRestoreOptions(); 
        this.VersionOption.SetEnabled(false);
        this.EncryptionPasswordOption = factory.GetPlanTemplate(PlanFactory.PlanKind.Restore); 
        this.EncryptionPasswordOption.SetMasked(true); 
        GetOutputWriter().Add(this.EncryptionPasswordOption); 
        AddDefaultOptions(); 
        // The base initialization runs last, after every option above has been added.
        base.InitializeCommand();
    }

    protected override void OnBeforeExecute()
    {
        // Adds two usage notes. On custom-branded editions, Replace swaps every occurrence of the
        // default exe name in each example for the branded name.
        string usage = StringTable.UsageExample1();
        if (EditionInfo.IsCustomBranded())
        {
            usage = usage.Replace(StringTable.DefaultExeName(), StringTable.BrandedExeName());
        }
        GetOutputWriter().GetNotes().Add(new CommandNote(usage, StringTable.UsageExample1Description()));
        usage = StringTable.UsageExample2();
        if (EditionInfo.IsCustomBranded())
        {
            usage = usage.Replace(StringTable.DefaultExeName(), StringTable.BrandedExeName());
        }
        GetOutputWriter().GetNotes().Add(new CommandNote(usage, StringTable.UsageExample2Description()));
    }

    /// <summary>
    /// Hooked to the job in OnExecute. Each failed item is both logged and added to NotRestored
    /// with its path and message, so failures appear in the console log and in the structured
    /// summary.
    /// </summary>
    private void OnItemRestoreFailed(object sender, ItemErrorEventArgs args)
    {
        MessageLog.WriteError(StringTable.RestoreFailedFormat(), new string[] { 
        args.GetItem().GetPath(), 
        args.GetError().Message });
        this.RestoreOutput.DownloadResult.NotRestored.Add(new NotRestoredElement(args.GetItem().GetPath(), args.GetError().Message));
    }

    /// <summary>
    /// Shared state for the whole command: filled step by step during execution and cleared only by
    /// WriteRestoreSummary.
    /// </summary>
    public RestoreInfo RestoreOutput = new RestoreInfo();

    public void WriteRestoreSummary()
    {
        // Without structured output, nothing is written and RestoreOutput is not cleared.
        if (CommandContext.IsStructuredOutput)
        {
            this.RestoreOutput.Result = GetResultMessage();
            this.RestoreOutput.Errors = CommandContext.ErrorOutput.Errors;
            this.RestoreOutput.Warnings = CommandContext.ErrorOutput.Warnings;
            // The object is serialized as JSON or XML, depending on IsJsonFormat. The content-type
            // line goes to stdout first, then the body. Clearing afterwards means a reused
            // instance starts empty.
            CommandContext.OutputText = OutputFormatter<RestoreInfo>.GetString(RestoreOutput, CommandContext.IsJsonFormat);
            CommandOutput.ToOutputContentType(CommandContext.IsJsonFormat, OutputType.StdOut);
            CommandOutput.ToOutput(CommandContext.OutputText, CommandContext.IsJsonFormat, OutputType.StdOut);
            this.RestoreOutput.Clear();
        }
    }
}
