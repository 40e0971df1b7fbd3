/*
 * Copies the file versions recorded in an account's local database to another destination path,
 * and optionally to another bucket, on the same kind of storage. OnExecute walks every file
 * version and maps each one to a base storage path. It keeps the first version found for each path
 * as a PlanItemMigration and hands the set to a copy runner. Each file the runner finds goes into
 * a CopyJob queue. The job's copied and failed events call ReportProgress, which redraws one
 * console line under a lock; the cursor position and the total must be captured before the first
 * report. ForceSharing is switched on for the copy and restored in the finally block, and
 * CanExecute has to accept the destination option first.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using App.Resources;
using TorbeRo.Backup.Engine;
using TorbeRo.Backup.Engine.Cloud.Connection;
using TorbeRo.Backup.Engine.Plan;
using TorbeRo.Backup.Engine.PlanHistory;
using TorbeRo.Backup.Engine.Status;
using TorbeRo.Client.Options;
using TorbeRo.Base.Encryption;
using TorbeRo.Base.StreamImpl;

public class PlanCopyCommand : CommandBase
{
    /// <summary>
    /// Console row and column where the copy progress line is redrawn; OnExecute sets both just
    /// before the first ReportProgress call.
    /// </summary>
    private int cursorRow;
    private int cursorColumn;
    /// <summary>
    /// Denominator of the progress percentage, set to the number of queued items before any report
    /// is written.
    /// </summary>
    private long totalItems;
    /// <summary>
    /// Lock object that keeps the cursor moves and writes of one ReportProgress call from
    /// interleaving with another's.
    /// </summary>
    private object syncRoot = new object();
    private string progressFormat = StringTable.nH();
    /// <summary>
    /// Length of the last progress line written, used to blank it with spaces before the next line
    /// goes in the same place.
    /// </summary>
    private int lastLineLength;
    private CopyJob copyJob;
    /// <summary>
    /// Counts finished items, successful or failed, and is incremented with Interlocked because
    /// both event handlers update it.
    /// </summary>
    private long processedItems;
    private long itemCount;
    private CommandOption destinationOption;
    private CommandOption bucketOption;
    private CommandOption skipEncryptedOption;

    public CommandOption CreateCommandWord()
    {
        this.CommandWord = new CommandOption(StringTable.NS(), StringTable.Ns());
        return this.CommandWord;
    }

    /// <summary>
    /// Refuses to run when the destination option is missing or fails the WriteOutput pattern
    /// check. Each refusal logs an error and flushes output; only a destination that passes both
    /// checks reaches the base checks.
    /// </summary>
    protected override bool CanExecute()
    {
        if (!this.destinationOption.IsSpecified())
        {
            MessageLog.WriteError(StringTable.NT(), new string[0]);
            CommandBase.FlushOutput();
            return false;
        }
        if (!this.WriteOutput(this.destinationOption.GetValue()))
        {
            MessageLog.WriteError(StringTable.Nt(), new string[] { this.destinationOption.GetValue() });
            CommandBase.FlushOutput();
            return false;
        }
        return base.CanExecute();
    }

    protected override string GetCommandName()
    {
        return StringTable.NU();
    }

    /// <summary>
    /// Failures count as processed, so the percentage still reaches 100 when some items fail; the
    /// error message becomes the progress text.
    /// </summary>
    private void OnCopyError(object sender, ErrorEventArgs e)
    {
        Interlocked.Increment(ref this.processedItems);
        this.ReportProgress(string.Format(StringTable.DH(), e.GetError().Message));
    }

    /// <summary>
    /// Assumes the event item is a BackupItem, and shows its name as the progress text.
    /// </summary>
    private void OnItemCopied(object sender, ItemEventArgs e)
    {
        Interlocked.Increment(ref this.processedItems);
        this.ReportProgress(((BackupItem) e.GetItem()).GetName());
    }

    /// <summary>
    /// Moves to the saved position, pads a blank string to the previous line's length, moves back
    /// and writes the new line, so a shorter message doesn't leave the tail of a longer one
    /// visible. The format gets the percent, message, processed count and total as arguments 0 to
    /// 3. For example, with 3 of 8 items processed the percent is 3 * 100 / 8 = 37, because long
    /// division truncates.
    /// </summary>
    private void ReportProgress(string message)
    {
        bool lockTaken = false;
        object syncObject = null;

        try
        {
            // The ref lockTaken overload lets the finally block release the lock only if it was
            // actually acquired.
            Monitor.Enter(syncObject = this.syncRoot, ref lockTaken);
            base.SetCursorPosition(this.cursorColumn, this.cursorRow);
            base.WriteOutput(StringTable.Cy().PadRight(this.lastLineLength, ' '));
            base.SetCursorPosition(this.cursorColumn, this.cursorRow);
            string line = string.Format(this.progressFormat, new object[]
            {
                this.processedItems * 100L / this.totalItems,
                message,
                this.processedItems,
                this.totalItems
            });
            this.lastLineLength = line.Length;
            base.WriteOutput(line);
        }
        finally
        {
            if (lockTaken) Monitor.Exit(syncObject);
        }
    }

    /// <summary>
    /// Builds sessions over the source and destination connections and one settings object. That
    /// object turns off block-level and differential upload, VSS, fast NTFS scan, compression and
    /// encryption, and the source connection, both scanners and the returned PlanCopyTask all use
    /// it. The source storage is opened before the task is built.
    /// </summary>
    private BackupRunner CreateCopyRunner(BaseConnection source,
        BaseConnection destination,
        PlanItems items,
        CancellationFlag cancellation)
    {
        BackupSession o = new BackupSession(source, true, false);
        BackupSession n = new BackupSession(destination, true, false);
        var planItemsFilter = new BackupSettings();
        // Read before the flags are cleared below, so the task gets the default compression and
        // encryption values of a new BackupSettings while the shared settings carry them as off.
        bool cs = planItemsFilter.UseCompression;
        bool ce = planItemsFilter.UseEncryption;
        planItemsFilter.UseBlockLevelUpload = default(bool);
        planItemsFilter.UseDifferentialUpload = default(bool);
        planItemsFilter.AlwaysUseVSS = default(bool);
        planItemsFilter.UseFastNtfsScan = default(bool);
        planItemsFilter.UseCompression = default(bool);
        planItemsFilter.UseEncryption = default(bool);
        planItemsFilter.EncryptionAlgorithm = EncryptionAlgorithm.None;
        source.SetBackupOptions(true, (IBackupFileSettings) planItemsFilter);
        BackupScanner g =
            new BackupScanner((IBackupFileSettings) planItemsFilter, (BackupTarget) o, Guid.Empty, (ICancelable) cancellation);
        // The source scanner and the destination folder task are passed to the copy task as its
        // two status sinks.
        BackupScanner p =
            new FolderBackupTask(
                (IBackupFileSettings) planItemsFilter, (BackupTarget) n, Guid.Empty, (ICancelable) cancellation);
        ((BackupTarget) o).OpenStorage();
        // This status object stays inside the task; OnExecute reports counts from its own
        // PlanStatus instead.
        PlanStatus ps = new PlanStatus();
        BackupRunner fh =
            new PlanCopyTask(
                (BaseConnection) destination, StringTable.m(), (IBackupFileSettings) planItemsFilter, (BackupTarget) o, (IStatusSink) g, (IStatusSink) p,
                Guid.Empty, (ICancelable) cancellation, (CopyStatus) ps, items, cs, ce);

        return fh;
    }

    protected override void OnExecute()
    {
        // Saved so the finally block can put the global ForceSharing value back whatever way the
        // method exits.
        bool forceSharing = AppSettingsProvider.GetInstance().GetSettings().CopyMoveOptions.ForceSharing;

        try
        {
            // When no account matches the name or id options, output is flushed and the method
            // returns; the finally block still runs with no copy job.
            this.TargetAccount = this.FindAccountByNameOrId(this.AccountNameOption, this.AccountIdOption, false);
            if (this.TargetAccount == null)
            {
                CommandBase.FlushOutput();
                return;
            }
            string destinationPath = this.destinationOption.GetValue();
            string bucket = this.bucketOption.GetValue();
            string displayValue = this.EncryptionPasswordOption.GetValue();
            // Without a value on the option, encrypted-name versions are copied rather than
            // skipped.
            bool skipEncrypted = this.skipEncryptedOption.HasValue() ? this.skipEncryptedOption.GetBoolValue() : false;
            var dictionary = new Dictionary<string, PlanItemMigration>();
            var d = SqliteDatabaseAccessor.GetDatabaseUtil(this.TargetAccount, false);
            int planId = d.GetDestinationId(this.TargetAccount);
            BackupSession pp = new BackupSession(this.TargetAccount, true, false);
            // The server feature flag and the process-wide advanced option are set before any
            // cloud path is computed in the loop below.
            this.TargetAccount.GetServer().GetFeatures().SupportsCbFileContainers = false;
            AdvancedOptions.Instance.DoNotDecompressDecrypt = true;
            long totalVersions = d.GetFileVersionCount(planId);
            string format = StringTable.Nu();
            // The scan phase keeps rewriting its percentage at this cursor position.
            int row = this.GetCursorTop();
            int column = this.GetCursorLeft();
            long processed = 0L;
            long totalSize = 0L;
            foreach (FileVersion version in d.GetFileVersions(planId))
            {
                // Every version is counted here, including excluded and skipped ones, so the scan
                // percentage ends at 100.
                processed += 1L;
                // Versions whose history path begins with this prefix (IndexOf returns 0) are left
                // out altogether.
                if (version.HistoryPath.IndexOf(StringTable.NV()) != 0)
                {
                    // A non-null name IV marks the version as having an encrypted file name; it is
                    // skipped only when the skip option is also on.
                    bool hasEncryptedName = version.FileNameIV != null;
                    string backupRoot = string.Format(StringTable.Nv(), EngineSettings.S3FolderPrefix, this.TargetAccount.BackupPath);
                    string historyFullPath = backupRoot + StringTable.NW() + version.HistoryPath;
                    if (hasEncryptedName && skipEncrypted)
                    {
                        Log.InfoFormat(StringTable.Nw(), version.HistoryPath);
                        continue;
                    }
                    FileVersion diskImageForDiff = null;
                    // A differential version needs its parent version to build its cloud path
                    // context.
                    if (version.IsDifferential)
                    {
                        diskImageForDiff = d.GetFileVersion(version.DBDifferentialParentID);
                    }
                    CloudFileContext context = new CloudFileContext(version, displayValue, diskImageForDiff);
                    context.SetBackupRoot(backupRoot);
                    string path = this.TargetAccount.GetCloudPath(context).GetPath();
                    // Cuts the differential data file name or the block-level revision suffix off
                    // at its last occurrence. All versions of one file then share one base path,
                    // which is the dictionary key.
                    if (version.IsDifferential)
                    {
                        path = path.Substring(0,
                            path.LastIndexOf(BaseConnection.DifferentialDataFileName, StringComparison.OrdinalIgnoreCase));
                    }
                    else if (version.IsBlockLevel)
                    {
                        string revisionSuffix = string.Format(StringTable.CachedString692(), version.BlockLevelRevision);
                        path = path.Substring(0, path.LastIndexOf(revisionSuffix, StringComparison.OrdinalIgnoreCase));
                    }
                    string suffix = StringTable.m();
                    // A path ending in a backslash takes a different suffix after normalization.
                    if (path[path.Length - 1] == '\\')
                    {
                        suffix = StringTable.NW();
                    }
                    path = PathNormalizer.Normalize(path) + suffix;
                    long fileSize = 0L;
                    long? originalSize = version.OriginalSize;
                    if (originalSize != null)
                    {
                        fileSize = version.OriginalSize.Value;
                    }
                    // Adds up the compressed size of every considered version, duplicates
                    // included, for the summary line.
                    totalSize += version.CompressedSize;
                    Log.InfoFormat(StringTable.NX(), new object[] { version.HistoryPath, path, context.GetStorageKey(), version.IsBroken });
                    // Only the first version seen for a path is kept; later versions with the same
                    // path are only logged next to the kept one.
                    if (dictionary.ContainsKey(path))
                    {
                        PlanItemMigration migration = dictionary[path];
                        Log.InfoFormat(StringTable.Nx(), new object[] { path, version.HistoryPath, version.IsBroken,
                            version.ModifyDateUTC, migration.IsBroken, migration.ModifiedDateTimeUTC });
                        Log.InfoFormat(StringTable.NY(), version.HistoryPath);
                    }
                    else
                    {
                        string storagePath = path;
                        // Container items need their real storage name back: small-files
                        // containers get the differential data file name appended, and index-files
                        // containers get their container revision suffix.
                        if (context.GetItemType() == ItemType.SmallFilesContainer)
                        {
                            storagePath = path + BaseConnection.DifferentialDataFileName;
                        }
                        else if (context.GetItemType() == ItemType.IndexFilesContainer)
                        {
                            string indexSuffix = string.Format(StringTable.CachedString692(), context.GetContainerRevision());
                            storagePath = storagePath + indexSuffix;
                        }
                        FileSource entry = this.TargetAccount.GetServer().GetFile(storagePath, true);
                        // The storage entry is sized by the compressed size, while the migration
                        // record gets the original size, or 0 when that is missing.
                        entry.SetSize(version.CompressedSize);
                        context.SetHistoryFullPath(historyFullPath);
                        context.SetMarkedForCopy(true);
                        dictionary.Add(path,
                            new PlanItemMigration(path)
                            {
                                HistoryPath = version.HistoryPath,
                                IdFileVersion = version.DBId,
                                FileSize = fileSize,
                                ModifiedDateTimeUTC = version.ModifyDateUTC,
                                IsBroken = version.IsBroken,
                                Parameters = context,
                                DBDifferentialParentID = version.DBDifferentialParentID,
                                DifferentialPageSize = version.DifferentialPageSize,
                                File = entry
                            });
                    }
                    base.SetCursorPosition(column, row);
                    base.WriteOutput(string.Format(format, processed * 100L / totalVersions));
                }
            }
            base.SetCursorPosition(column, row);
            // The final percentage falls back to 100 when the database holds no versions, which
            // avoids dividing by zero.
            base.WriteOutput(string.Format(format, totalVersions > 0 ? processed * 100L / totalVersions : 100L));
            // With nothing collected, a message is written and no copy job is created.
            if (dictionary.Count == 0)
            {
                base.WriteMessage(StringTable.Ny());
            }
            else
            {
                var items = new PlanItems();
                using (Dictionary<string, PlanItemMigration>.ValueCollection.Enumerator enumerator =
                    dictionary.Values.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        PlanItemMigration current = enumerator.Current;
                        items.Add(current);
                    }
                }
                // Turned on globally for the copy; the finally block restores the saved value.
                AppSettingsProvider.GetInstance().GetSettings().CopyMoveOptions.ForceSharing = true;
                this.WriteUsage();
                base.WriteFormatted(StringTable.NZ(), new object[] { items.Count, FilterFormatter.Format(totalSize) });
                var statsDummy = new CancellationFlag();
                // The destination is a clone of the source account with a new backup path, prefix
                // and ForceSharing on; the bucket changes only when the option holds a non-empty
                // value.
                var connectionCopy = this.TargetAccount.Clone();
                connectionCopy.BackupPath = destinationPath;
                connectionCopy.BackupPrefix = string.Format(StringTable.Nz(), StringTable.nA(), destinationPath, this.TargetAccount.Delimeter);
                connectionCopy.ForceSharing = true;
                if (!string.IsNullOrEmpty(bucket))
                {
                    connectionCopy.Bucket = bucket;
                }
                // Position and total must be set before this first report, which prints 0% with an
                // empty message.
                this.cursorRow = this.GetCursorTop();
                this.cursorColumn = this.GetCursorLeft();
                this.totalItems = items.Count;
                this.ReportProgress(StringTable.m());
                var ps = new PlanStatus();
                // The job reads from the source account's storage, and its copied and failed
                // events drive the progress line.
                this.copyJob = new CopyJob(Guid.Empty, ((BackupTarget) pp).GetStorage(), ps, false);
                ((ICopyJob) this.copyJob).AddItemCopiedHandler(new EventHandler<ItemEventArgs>(this.OnItemCopied));
                ((ICopyJob) this.copyJob).AddItemFailedHandler(new CopyEventHandler(this.OnCopyError));
                this.itemCount = items.Count;
                // Each file the runner finds is enqueued into the copy job. CompleteAdding comes
                // only after RunItems returns, so the queue closes once no more items can arrive,
                // and WaitForCompletion then blocks until the queued copies finish.
                var engine = this.CreateCopyRunner(this.TargetAccount, connectionCopy, items, statsDummy);
                engine.AddFileFoundHandler(delegate(object sender, TorbeRo.Backup.Engine.Utils.EventArgs<BackupItem> e)
                {
                    ((ICopyJob) this.copyJob).Enqueue(e.Params);
                });
                engine.RunItems(items);
                ((ICopyJob) this.copyJob).CompleteAdding();
                ((ICopyJob) this.copyJob).WaitForCompletion();

                this.WriteUsage();
                // Reports the uploaded and failed counts from the status object given to the copy
                // job.
                base.WriteFormatted(StringTable.na(), new object[] { ps.UploadedFileCount });
                base.WriteFormatted(StringTable.nB(), new object[] { ps.FailedFileCount });
            }
        }
        catch (Exception exception)
        {
            // Any failure during the scan or the copy is shown as its exception message, and
            // output is flushed.
            this.WriteUsage();
            MessageLog.WriteError(exception.Message, new string[0]);
            CommandBase.FlushOutput();
        }
        finally
        {
            // Runs on every exit path, including the early return for a missing account.
            if (this.copyJob != null)
            {
                ((ICopyJob) this.copyJob).Dispose();
            }
            AppSettingsProvider.GetInstance().GetSettings().CopyMoveOptions.ForceSharing = forceSharing;
        }
    }

    /// <summary>
    /// Returns whether the value matches a case-insensitive, culture-invariant pattern whose
    /// whitespace is ignored; CanExecute uses it to accept the destination path. The base
    /// WriteOutput calls elsewhere in this class write console text instead.
    /// </summary>
    public bool WriteOutput(string value)
    {
        bool flag = new Regex(StringTable.ng(), RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant).IsMatch(value);
        return flag;
    }

    /// <summary>
    /// Registers the options in order; the account name, account id and encryption password options
    /// come from PlanFactory templates, and the password is masked.
    /// </summary>
    protected override void InitializeCommand()
    {
        PlanFactory factory = new PlanFactory();
        this.AccountNameOption = factory.GetPlanTemplate(PlanFactory.PlanKind.Verify);
        base.GetOutputWriter().Add(this.AccountNameOption);
        this.AccountIdOption = factory.GetPlanTemplate(PlanFactory.PlanKind.Cleanup);
        base.GetOutputWriter().Add(this.AccountIdOption);

        this.destinationOption = new CommandOption(StringTable.nb(), StringTable.nC());
        base.GetOutputWriter().Add(this.destinationOption);
        this.bucketOption = new CommandOption(StringTable.nc(), StringTable.nD());
        this.bucketOption.GetAliases().Add(StringTable.nd());
        base.GetOutputWriter().Add(this.bucketOption);
        this.EncryptionPasswordOption = factory.GetPlanTemplate(PlanFactory.PlanKind.Restore);
        this.EncryptionPasswordOption.SetMasked(true);
        base.GetOutputWriter().Add(this.EncryptionPasswordOption);

        this.skipEncryptedOption = new CommandOption(StringTable.nE(), StringTable.ne(), StringTable.bl());
        base.GetOutputWriter().Add(this.skipEncryptedOption);
        base.InitializeCommand();
    }

    /// <summary>
    /// Adds two usage notes to the command's help output.
    /// </summary>
    protected override void OnBeforeExecute()
    {
        string input = StringTable.nF();
        string s = StringTable.Ns();
        base.GetOutputWriter().GetNotes().Add(new CommandNote(input, s));
        input = StringTable.nf();
        s = StringTable.nG();
        base.GetOutputWriter().GetNotes().Add(new CommandNote(input, s));
    }
}
