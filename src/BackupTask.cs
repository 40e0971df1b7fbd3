/*
 * Reads the command's options into a backup settings object, resolves a target account, scans the
 * planned items and uploads the files the scan reports. InitializeCommand registers the options,
 * and CanExecute validates them and builds planItems. OnExecute then applies the options through
 * ApplySettings, runs a parallel scan over planItems and sends every queued file through a copy
 * job. The fields settings, planItems and pendingItems carry state between these steps. The
 * scanner's file-found handler fills pendingItems, and OnExecute drains it into the copy job and
 * prints the uploaded count, failed count and elapsed time.
 */
using System.Linq;
using App.Resources;
using TorbeRo.Backup.Engine.Plan;
using TorbeRo.Backup.Engine.Status;

/// <summary>
/// Each option field is created in InitializeCommand and read in CanExecute or ApplySettings.
/// SimpleModeItem and CustomPathItem exist only when EditionInfo.ad() is false, and every read of
/// them sits under the same check.
/// </summary>
public class BackupTask : BackupCommandBase
{
    protected CommandOption SourcePathItem;
    protected CommandOption DestinationPathItem;
    protected CommandOption IncludeFilterItem;
    protected CommandOption IncludeFolderItem;
    protected CommandOption ExcludeFilterItem;
    protected CommandOption FilterTypeItem;
    protected CommandOption ExcludeFoldersItem;
    protected CommandOption SystemAndHiddenItem;
    protected CommandOption AlwaysUseVssItem;
    protected CommandOption FastNtfsScanItem;
    protected CommandOption ShareReadWriteItem;
    protected CommandOption SimpleModeItem;
    protected CommandOption CustomPathItem;
    protected CommandOption BackupAfterDateItem;
    protected CommandOption EmptyFoldersItem;
    /// <summary>
    /// Replaced with a new BackupSettings at the start of every OnExecute, and then changed in
    /// place by ApplySettings.
    /// </summary>
    protected IBackupFileSettings settings;
    /// <summary>
    /// Stays null until CanExecute runs. If it is already set, later CanExecute calls append to it
    /// instead of replacing it.
    /// </summary>
    protected PlanItems planItems;

    /// <summary>
    /// Stores the new option in the inherited CommandWord and adds two aliases, so each call
    /// replaces the previous CommandWord with a fresh option.
    /// </summary>
    public CommandOption CreateCommandWord()
    {
        CommandWord = new CommandOption(StringTable.bb(), StringTable.QD());
        CommandWord.GetAliases().Add(StringTable.nc());
        CommandWord.GetAliases().Add(StringTable.Qd());
        return CommandWord;
    }

    protected override string GetCommandName()
    {
            // The two optional segments can appear only when the account mode is Mbs.
            var allowExtendedStorageClasses = GetAccountMode() == AccountMode.Mbs;
            // Each segment uses its own table entry only when its product flag also allows it.
            // Otherwise the m() entry takes its place.
            var allowSSE = allowExtendedStorageClasses && TorbeRo.Backup.Product.Resources.AllowSSE
                ? StringTable.CachedString386()
                : StringTable.m();
            var allowSIA = allowExtendedStorageClasses && TorbeRo.Backup.Product.Resources.AllowStandardIA
                ? StringTable.CachedString387()
                : StringTable.m();
            // The result is QE, two line breaks, Qe, the two chosen segments, QF and a final line
            // break.
            return StringTable.QE() + System.Environment.NewLine + System.Environment.NewLine + StringTable.Qe() +
                    allowSSE + allowSIA + StringTable.QF() +
                    System.Environment.NewLine;
    }

    protected override void OnExecute()
    {
        // The proxy is applied before the account lookup and any storage work that follows.
        TorbeRo.Backup.Engine.EngineSettings.Instance.Proxer.ApplyProxy();
        // AES128 is only the starting value here. ApplySettings sets it again before it reads the
        // encryption option.
        settings = new BackupSettings { EncryptionAlgorithm = TorbeRo.Base.Encryption.EncryptionAlgorithm.AES128 };
        // If no account matches, the run ends after flushing output and nothing is scanned.
        TargetAccount = FindAccountByNameOrId(SourcePathItem, DestinationPathItem, false);
        if (TargetAccount == null)
        {
            CommandBase.FlushOutput();
            return;
        }
        // Only exceptions stop the run here. ApplySettings reports most bad option values through
        // MessageLog and keeps going, so those do not abort the backup.
        try
        {
            ApplySettings();
        }
        catch (System.Exception exc)
        {
            MessageLog.WriteError(exc.Message);
            CommandBase.FlushOutput();
            return;
        }

        // The first argument is the inverse of IsSimple, so simple mode passes false.
        TargetAccount.SetBackupOptions(!settings.IsSimple, settings);
        var profile = new BackupSession(TargetAccount, true, false);
        System.Guid token = System.Guid.Empty;
        var cancelable = new CancellationFlag();
        // The scanner and the runner share the same settings, session, empty Guid token and
        // cancellation flag.
        var scaner = new BackupScanner(settings, profile, token, cancelable);
        BackupRunner runner = new ParallelBackupRunner(settings, profile, scaner, token, false, cancelable, null, null);
        // The handler is attached before RunItems so that every file the run reports ends up in
        // pendingItems.
        runner.AddFileFoundHandler(new System.EventHandler<TorbeRo.Backup.Engine.Utils.EventArgs<BackupItem>>(scaner_OnCustomFile));
        runner.RunItems(planItems);

        // If no file was queued, only the Ny message is written and no copy job is created.
        if (pendingItems.Count > 0)
        {
            // The sizes are summed in a long before formatting. For example, items of 10, 20 and
            // 30 bytes give 60, which is passed to FilterFormatter.Format.
            var totalSize = 0L;
            foreach (var item in pendingItems)
            {
                totalSize += item.GetSize();
            }
            WriteFormatted(StringTable.NZ(), pendingItems.Count, FilterFormatter.Format(totalSize));
            var status = new PlanStatus();
            // Storage comes from the session cast to BackupTarget. The using block disposes the
            // job only after WaitForCompletion has returned.
            using (var copyPath = new CopyJob(System.Guid.Empty, ((BackupTarget)profile).GetStorage(), status, false))
            {
                ((ICopyJob)copyPath).AddItemCopiedHandler(new System.EventHandler<ItemEventArgs>(copyPath_OnCopyEvent));
                ((ICopyJob)copyPath).AddItemFailedHandler(new CopyEventHandler(copyPath_OnError));
                // Draining the queue leaves pendingItems empty once the copy is done.
                while (pendingItems.Count > 0)
                {
                    var task = pendingItems.Dequeue();
                    ((ICopyJob)copyPath).Enqueue(task);
                }

                ((ICopyJob)copyPath).CompleteAdding();
                ((ICopyJob)copyPath).WaitForCompletion();
            }
            // These counters come from the PlanStatus that the copy job filled in during the
            // upload.
            var uploaded = StringTable.na();
            WriteFormatted(uploaded, status.UploadedFileCount);
            var failedFilesMsg = StringTable.nB();
            WriteFormatted(failedFilesMsg, status.FailedFileCount);
            var stat = StringTable.Qf();
            WriteFormatted(stat, status.ElapsedTime.ToString());
        }
        else
        {
            WriteMessage(StringTable.Ny());
        }
    }

    /// <summary>
    /// The cast to BackupItem holds because the only items enqueued into the job come from
    /// pendingItems, which holds only BackupItems.
    /// </summary>
    void copyPath_OnCopyEvent(object sender, ItemEventArgs e)
    {
        WriteFormatted(StringTable.Dh(), ((BackupItem)e.GetItem()).GetName());
    }

    /// <summary>
    /// Runs once for each file the runner reports and only queues it. The upload happens later in
    /// OnExecute.
    /// </summary>
    void scaner_OnCustomFile(object sender, TorbeRo.Backup.Engine.Utils.EventArgs<BackupItem> e)
    {
        pendingItems.Enqueue(e.Params);
    }

    /// <summary>
    /// Shared between the file-found handler, which enqueues, and OnExecute, which sums the sizes
    /// and dequeues.
    /// </summary>
    readonly System.Collections.Generic.Queue<BackupItem> pendingItems = new System.Collections.Generic.Queue<BackupItem>();

    /// <summary>
    /// The encryption and storage options are added first. Next come the source and destination
    /// options, built from PlanFactory templates of kinds Verify and Cleanup, and then the filter
    /// and behaviour options. Finally the list is marked not required before the base
    /// initialization runs.
    /// </summary>
    protected override void InitializeCommand()
    {
        AddEncryptionAndStorageOptions();

        var sf = new PlanFactory();
        SourcePathItem = sf.GetPlanTemplate(PlanFactory.PlanKind.Verify);
        GetOutputWriter().Add(SourcePathItem);
        DestinationPathItem = sf.GetPlanTemplate(PlanFactory.PlanKind.Cleanup);
        GetOutputWriter().Add(DestinationPathItem);

        // The simple mode and custom path options are registered only in this edition branch, and
        // ApplySettings reads them only under the same condition.
        if (!EditionInfo.ad())
        {
            SimpleModeItem = new CommandOption(StringTable.aD(), StringTable.CachedString395(), StringTable.bl());
            GetOutputWriter().Add(SimpleModeItem);
            CustomPathItem = new CommandOption(StringTable.aJ(), StringTable.CachedString396());
            GetOutputWriter().Add(CustomPathItem);
        }

        IncludeFolderItem = new CommandOption(StringTable.CachedString397(), StringTable.CachedString398());
        GetOutputWriter().Add(IncludeFolderItem);
        IncludeFilterItem = new CommandOption(StringTable.Bg(), StringTable.CachedString399());
        GetOutputWriter().Add(IncludeFilterItem);
        FilterTypeItem = new CommandOption(StringTable.CachedString421(), StringTable.CachedString422());
        GetOutputWriter().Add(FilterTypeItem);
        ExcludeFilterItem = new CommandOption(StringTable.CachedString423(), StringTable.CachedString424());
        GetOutputWriter().Add(ExcludeFilterItem);
        SystemAndHiddenItem = new CommandOption(StringTable.CachedString416(), StringTable.CachedString417(), StringTable.CachedString418());
        GetOutputWriter().Add(SystemAndHiddenItem);
        ExcludeFoldersItem = new CommandOption(StringTable.CachedString419(), StringTable.CachedString420());
        GetOutputWriter().Add(ExcludeFoldersItem);
        EmptyFoldersItem = new CommandOption(StringTable.CachedString412(), StringTable.CachedString413(), StringTable.bl());
        GetOutputWriter().Add(EmptyFoldersItem);
        AlwaysUseVssItem = new CommandOption(StringTable.CachedString404(), StringTable.CachedString405(), StringTable.bl());
        GetOutputWriter().Add(AlwaysUseVssItem);
        FastNtfsScanItem = new CommandOption(StringTable.QG(), StringTable.Qg());
        GetOutputWriter().Add(FastNtfsScanItem);
        ShareReadWriteItem = new CommandOption(StringTable.CachedString406(), StringTable.CachedString407(), StringTable.bl());
        GetOutputWriter().Add(ShareReadWriteItem);
        // The description embeds the current date and time from when the option is registered,
        // joined by the Cy entry.
        BackupAfterDateItem = new CommandOption(StringTable.CachedString414(), string.Format(StringTable.CachedString415(), System.DateTime.Now.ToShortDateString() + StringTable.Cy() + System.DateTime.Now.ToShortTimeString()));
        GetOutputWriter().Add(BackupAfterDateItem);
        GetOutputWriter().SetRequiredList(false);

        base.InitializeCommand();
    }

    /// <summary>
    /// Adds two notes. In the edition where ad() is true, every Qh occurrence in each note's text
    /// is replaced with Cy first.
    /// </summary>
    protected override void OnBeforeExecute()
    {
        string text = StringTable.QH();
        if (EditionInfo.ad())
        {
            text = text.Replace(StringTable.Qh(), StringTable.Cy());
        }

        GetOutputWriter().GetNotes().Add(new CommandNote(text, StringTable.QI()));

        text = StringTable.Qi();
        if (EditionInfo.ad())
        {
            text = text.Replace(StringTable.Qh(), StringTable.Cy());
        }

        GetOutputWriter().GetNotes().Add(new CommandNote(text, StringTable.QJ()));
    }

    /// <summary>
    /// Checks run in a fixed order: the base check, then the presence of an include source, then
    /// building planItems, and finally the option conflicts.
    /// </summary>
    protected override bool CanExecute()
    {
        if (!base.CanExecute())
        { return false; }

        // At least one include option must be given, unless planItems was already filled by an
        // earlier call.
        if (!IncludeFilterItem.IsSpecified() && !IncludeFolderItem.IsSpecified() && planItems == null)
        {
            MessageLog.WriteError(StringTable.CachedString432());
            return false;
        }

        // The new items are merged into any existing list, so calling this again accumulates
        // entries rather than starting over.
        PlanItems items = GetPlanItems(IncludeFilterItem, IncludeFolderItem);
        if (planItems != null)
        {
            planItems.AddRange(items);
        }
        else
        {
            planItems = items;
        }

        // The filter type and exclude filter options cannot be combined. This rejection happens
        // after planItems has already been merged.
        if (FilterTypeItem.IsSpecified() && ExcludeFilterItem.IsSpecified())
        {
            MessageLog.WriteError(StringTable.CachedString431());
            return false;
        }

        // The final result depends on ValidateStorageClassOptions.
        return this.ValidateStorageClassOptions();
    }

    /// <summary>
    /// Each option changes its setting only when it is specified, and each change writes a
    /// confirmation message. Bad values are written to MessageLog and processing continues.
    /// </summary>
    public bool ApplySettings()
    {
        // An empty value, or one equal to entry 689 after trimming, turns filtering off. Any other
        // value becomes an include list. The exclude branch is reached only when the filter type
        // option is absent.
        if (FilterTypeItem.IsSpecified())
        {
            if (string.IsNullOrEmpty(FilterTypeItem.GetValue()) ||
                string.CompareOrdinal(FilterTypeItem.GetValue().Trim(), StringTable.CachedString689()) == 0)
            {
                settings.BackupFilter.FilterType = TorbeRo.Backup.Engine.Utils.FilterTypes.Nothing;
                WriteMessage(StringTable.Qj());
            }
            else
            {
                settings.BackupFilter.FilterType = TorbeRo.Backup.Engine.Utils.FilterTypes.Include;
                var filterInclude = FilterTypeItem.GetValues();
                settings.BackupFilter.Filters.AddRange(filterInclude);
                var includedMessage = StringTable.CachedString441();
                WriteFormatted(includedMessage, string.Join(StringTable.ao(), filterInclude));
            }
        }
        else if (ExcludeFilterItem.IsSpecified())
        {
            settings.BackupFilter.FilterType = TorbeRo.Backup.Engine.Utils.FilterTypes.Exclude;
            var filterExclude = ExcludeFilterItem.GetValues();
            settings.BackupFilter.Filters.AddRange(filterExclude);
            var excludeMessage = StringTable.CachedString442();
            WriteFormatted(excludeMessage, string.Join(StringTable.ao(), filterExclude));
        }
        if (ExcludeFoldersItem.IsSpecified())
        {
            // Clearing first makes the given folders replace the existing list instead of adding
            // to it.
            settings.ExcludeFodlerList.Clear();
            settings.ExcludeFodlerList.AddRange(ExcludeFoldersItem.GetValues());
            var excludeFolderMessage = StringTable.CachedString443();
            WriteFormatted(excludeFolderMessage, string.Join(StringTable.ao(), ExcludeFoldersItem.GetValues()));
        }
        if (SystemAndHiddenItem.IsSpecified() && SystemAndHiddenItem.IsBooleanValue(true))
        {
            // The setting stores the negation of the option, and the message negates it again, so
            // it shows the option's own value.
            settings.BackupFilter.IncludeSystemAndHidden = !SystemAndHiddenItem.GetBoolValue();
            var logInclude = StringTable.CachedString446();
            WriteFormatted(logInclude, !settings.BackupFilter.IncludeSystemAndHidden);
        }
        if (CompressionToggle.IsSpecified())
        {
            // Giving the compression option always resets the compression filter to Nothing,
            // whichever value was given.
            settings.CompressionFilter.FilterType = TorbeRo.Backup.Engine.Utils.FilterTypes.Nothing;
            settings.UseCompression = CompressionToggle.GetBoolValue();
            WriteMessage(string.Format(StringTable.DD(), settings.UseCompression));
        }
        // AES128 is reapplied here, so an unrecognised or absent encryption option leaves AES128
        // in place.
        settings.EncryptionAlgorithm = TorbeRo.Base.Encryption.EncryptionAlgorithm.AES128;

        if (EncryptionToggle.IsSpecified())
        {
            // Enum values are checked in declaration order. The first one whose name, or the cw
            // entry for AES256, begins the option value, ignoring case, is chosen. Whatever
            // follows that prefix is parsed as the key size.
            if (EncryptionToggle.IsOneOf(EncryptionNames, true))
            {
                foreach (TorbeRo.Base.Encryption.EncryptionAlgorithm value in System.Enum.GetValues(typeof(TorbeRo.Base.Encryption.EncryptionAlgorithm)))
                {
                    var defValue = value == TorbeRo.Base.Encryption.EncryptionAlgorithm.AES256
                                       ? StringTable.cw()
                                       : value.ToString();
                    if (EncryptionToggle.GetValue().IndexOf(defValue, System.StringComparison.CurrentCultureIgnoreCase) == 0)
                    {
                        settings.EncryptionAlgorithm = value;
                        var password = EncryptionToggle.GetValue().Substring(defValue.Length);
                        int enKeySize;
                        if (int.TryParse(password, out enKeySize))
                        {
                            if (value == TorbeRo.Base.Encryption.EncryptionAlgorithm.AES256)
                            {
                                // For AES256 the number is scaled by 64/56 with integer division.
                                // For example, 224 gives 224*64/56 = 256 and 112 gives 128.
                                settings.EncryptionKeySize = enKeySize * 64 / 56;
                            }
                            else
                            {
                                settings.EncryptionKeySize = enKeySize;
                            }
                            var passwordAlgoritmSizeMsg = StringTable.cX();
                            WriteFormatted(passwordAlgoritmSizeMsg, settings.EncryptionAlgorithm, settings.EncryptionKeySize);
                            // Encryption is switched on only when a password is supplied. Without
                            // one an error is logged, but the chosen algorithm and key size stay
                            // in settings.
                            if (EncryptionPasswordOption.IsSpecified())
                            {
                                settings.EncryptionPassword = EncryptionPasswordOption.GetValue();
                                settings.UseEncryption = true;
                                WriteMessage(StringTable.cY());
                            }
                            else
                            {
                                var noTaskWordMsg = StringTable.cy();
                                MessageLog.WriteError(noTaskWordMsg);
                            }
                        }
                        else
                        {
                            var failToParsePasswordMsg = StringTable.cZ();
                            MessageLog.WriteError(failToParsePasswordMsg, EncryptionToggle.GetValue());
                        }
                        // The loop stops at the first matching prefix, even when the key size
                        // failed to parse.
                        break;
                    }
                }
            }
            else
            {
                var wrongPasswordmsg = StringTable.cz();
                MessageLog.WriteError(wrongPasswordmsg, EncryptionToggle.GetValue());
            }
        }
        if (ShareReadWriteItem.IsSpecified())
        {
            settings.UseShareReadWriteModeOnError = ShareReadWriteItem.GetBoolValue();
            var readWriteMessage = StringTable.CachedString447();
            WriteFormatted(readWriteMessage, settings.UseShareReadWriteModeOnError.ToString());
        }
        if (EmptyFoldersItem.IsSpecified())
        {
            settings.BackupEmptyFolders = EmptyFoldersItem.GetBoolValue();
            var backupEmptyFoldersMessage = StringTable.CachedString448();
            WriteFormatted(backupEmptyFoldersMessage, settings.BackupEmptyFolders.ToString());
        }
        if (ServerSideEncryptionToggle.IsSpecified())
        {
            // Server-side encryption is set only when both the option and the product flag are
            // true.
            settings.UseServerSideEncryption = ServerSideEncryptionToggle.GetBoolValue() && TorbeRo.Backup.Product.Resources.AllowSSE;
            var sseMessage = StringTable.Da();
            WriteFormatted(sseMessage, settings.UseServerSideEncryption.ToString());
        }
        // The three storage class options are applied in order, and each later one overwrites the
        // class set by an earlier one, so StorageClassChoice wins when present.
        if (StandardIaToggle.IsSpecified())
        {
            settings.StorageClass = StandardIaToggle.GetBoolValue() ? TorbeRo.S3Client.S3.StorageClass.StandardInfrequentAccess : TorbeRo.S3Client.S3.StorageClass.Standard;
            var storageClassMessage = StringTable.DB();
            WriteFormatted(storageClassMessage, settings.StorageClass == TorbeRo.S3Client.S3.StorageClass.StandardInfrequentAccess ? StringTable.DC() : StringTable.Db());
        }
        if (OneZoneIaToggle.IsSpecified())
        {
            settings.StorageClass = OneZoneIaToggle.GetBoolValue() ? TorbeRo.S3Client.S3.StorageClass.ReducedRedundancy : TorbeRo.S3Client.S3.StorageClass.Standard;
            var storageClassMessage = StringTable.DB();
            WriteFormatted(storageClassMessage, settings.StorageClass == TorbeRo.S3Client.S3.StorageClass.ReducedRedundancy ? StringTable.Dc() : StringTable.Db());
        }

        if (StorageClassChoice.IsSpecified())
        {
            // Names are compared after lowering both sides, and the key of the matching pair
            // becomes the storage class.
            var defStorageClass = StorageClassNames.FirstOrDefault(_ => _.Value.ToLower() == StorageClassChoice.GetValue().ToLower());
            settings.StorageClass = defStorageClass.Key;
            var storageClassMessage = StringTable.DB();
            WriteFormatted(storageClassMessage, StorageClassNames[defStorageClass.Key]);
        }
        if (!EditionInfo.ad())
        {
            if (SimpleModeItem.IsSpecified())
            {
                settings.IsSimple = SimpleModeItem.GetBoolValue();
                var simpleBackup = StringTable.CachedString449();
                WriteFormatted(simpleBackup, settings.IsSimple.ToString());
            }
            // A custom path forces simple mode on. If simple mode was explicitly set to false, an
            // error is logged but IsSimple stays true.
            if (CustomPathItem.IsSpecified())
            {
                settings.IsSimple = true;
                settings.CustomPath = CustomPathItem.GetValue();
                var customPath = StringTable.CachedString450();
                WriteFormatted(customPath, settings.CustomPath);
                if (SimpleModeItem.IsSpecified() && !SimpleModeItem.GetBoolValue())
                {
                    var customPathWarning = StringTable.CachedString451();
                    MessageLog.WriteError(customPathWarning);
                }
            }
            // This is checked after both options above, so a custom path alone is enough to log
            // the error when encryption was also given.
            if (settings.IsSimple && EncryptionToggle.IsSpecified())
            {
                var passwordSkipped = StringTable.CachedString452();
                MessageLog.WriteError(passwordSkipped);
            }
        }
        if (AlwaysUseVssItem.IsSpecified())
        {
            settings.AlwaysUseVSS = AlwaysUseVssItem.GetBoolValue();
            var vssMessage = StringTable.CachedString453();
            WriteFormatted(vssMessage, settings.AlwaysUseVSS.ToString());
        }
        if (FastNtfsScanItem.IsSpecified())
        {
            settings.UseFastNtfsScan = FastNtfsScanItem.GetBoolValue();
            var fastScanMessage = StringTable.QK();
            WriteFormatted(fastScanMessage, settings.UseFastNtfsScan.ToString());
        }
        if (BackupAfterDateItem.IsSpecified())
        {
            System.DateTime dateTime;
            // The value is parsed in the current culture and treated as local time, then stored as
            // UTC. For example, 10:00 local in a UTC+2 zone is stored as 08:00 UTC.
            if (System.DateTime.TryParse(BackupAfterDateItem.GetValue(), System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.AssumeLocal, out dateTime))
            {
                settings.BackupOnlyAfterUTC = dateTime.ToUniversalTime();
                var afterDateMessage = StringTable.CachedString454();
                WriteFormatted(afterDateMessage, dateTime);
            }
            else
            {
                var wrongAfterDateMessage = StringTable.CachedString455();
                MessageLog.WriteError(wrongAfterDateMessage, BackupAfterDateItem.GetValue());
            }
        }

        // Returns true on every path. Failures show up only in MessageLog or as thrown exceptions.
        return true;
    }

    /// <summary>
    /// Writes the failing item's error message twice, once to output and once to MessageLog, both
    /// using the DH entry.
    /// </summary>
    private void copyPath_OnError(object sender, ErrorEventArgs e)
    {
        var errorMessage = StringTable.DH();
        WriteFormatted(errorMessage, e.GetError().Message);
        var notCriticalMessage = StringTable.DH();
        MessageLog.WriteError(notCriticalMessage, e.GetError().Message);
    }
}
