/*
 * Defines the command-line command that creates a file-backup plan, or edits one when a plan
 * reference is given, from parsed options. InitializeCommand registers the options, CanExecute
 * checks that they fit together, and OnExecute builds or copies the plan. OnExecute then gathers
 * source items, resolves the target account and runs ApplyToPlan, which calls
 * ValidateDeleteOptions, ApplyPlanOptions and the schedule helpers in a fixed order. It then saves
 * the plan and reports the result. The working plan lives in the inherited Plan property, and
 * every step reads and writes that shared object.
 */
using App.Resources;

public class PlanCommandBase : BackupPlanHolder {
  protected CommandOption PlanSource;
  protected CommandOption BackupAfterDate;
  protected CommandOption CustomPath;
  protected CommandOption SimpleMode;
  protected CommandOption ShareReadWriteOnError;
  protected CommandOption AlwaysUseVss;
  protected CommandOption SaveDeletedData;
  protected CommandOption DifferentialUpload;
  protected CommandOption ExcludeFolders;
  protected CommandOption IncludeFilters;
  protected CommandOption ExcludeFilters;
  protected CommandOption DeleteCloudVersionOnLocalDelete;
  protected CommandOption ItemsSelector;
  protected CommandOption SourceItems;
  protected CommandOption BackupEmptyFolders;
  protected CommandOption IgnoreErrorsOnPathNotFound;
  protected CommandOption UseRansomwareDetection;
  protected CommandOption KeepDeletedData;
  /// <summary>
  /// Items the plan will back up. It may already be set before OnExecute runs, and CanExecute
  /// accepts a non-null list in place of the item options in create mode.
  /// </summary>
  protected TorbeRo.Backup.Engine.Plan.PlanItems PlanItemList;
  protected CommandOption DailySchedule;
  protected CommandOption WeeklySchedule;
  protected CommandOption MonthlySchedule;
  protected CommandOption YearlySchedule;
  protected CommandOption RetentionMonths;
  protected CommandOption RetentionPeriod;
  protected CommandOption RetentionWeeks;
  protected CommandOption RetentionYears;
  protected CommandOption RetentionMax;
  protected CommandOption RetentionDays;
  protected CommandOption RetentionCount;
  private CommandOption BackupNtfsPermissions;
  /// <summary>
  /// Shared result object for structured output. OutputPlanResult fills it and then clears it.
  /// </summary>
  public TorbeRo.Backup.CommandLine.Output.PlanOutputObject PlanOutput = new TorbeRo.Backup.CommandLine.Output.PlanOutputObject();
  public PlanCommandBase() {
    // Instances of this command always start in file-backup mode.
    Mode = PlanSettingsBase.PlanMode.FileBackup;
  }
  public CommandOption CreateCommandWord() {
    // The created option is stored in CommandWord as well as returned, so the base class can see
    // the same instance.
    CommandWord = new CommandOption(StringTable.CachedString384(), StringTable.CachedString385());
    return CommandWord;
  }

  protected override string GetCommandName() {
    // The two optional segments are added only for accounts in Mbs mode, and only when the
    // matching product flag is also set. Otherwise each is replaced by the same alternative
    // string, so the overall shape of the text stays the same.
    bool h = GetAccountMode() == CommandBase.AccountMode.Mbs;
    string i = h && TorbeRo.Backup.Product.Resources.AllowSSE ? StringTable.CachedString386() : StringTable.CachedString25();
    string j = h && TorbeRo.Backup.Product.Resources.AllowStandardIA ? StringTable.CachedString387() : StringTable.CachedString25();
    return StringTable.CachedString388() + System.Environment.NewLine + System.Environment.NewLine + StringTable.CachedString389() + i + j + StringTable.CachedString390() + System.Environment.NewLine;
  }
  protected override void OnExecute() {
    TorbeRo.Backup.Engine.EngineSettings.Instance.Proxer.ApplyProxy();
    // Items taken from the selector and source-item options are merged with any preset list rather
    // than replacing it.
    TorbeRo.Backup.Engine.Plan.PlanItems h = GetPlanItems(ItemsSelector, SourceItems);
    if(PlanItemList != null) {
      ((System.Collections.Generic.List<TorbeRo.Backup.Engine.Plan.PlanItem>)PlanItemList).AddRange((System.Collections.Generic.IEnumerable<TorbeRo.Backup.Engine.Plan.PlanItem>)h);
    } else {
      PlanItemList = h;
    }
    // Edit path. The stored plan is copied so that changes only reach storage through SavePlan
    // below. A reference that is missing, or that names a plan that is not a file Plan, stops the
    // command after flushing the logged error.
    if(PlanReference.IsSpecified()) {
      TorbeRo.Backup.Engine.Plan.BasePlan i = PlanManager.FindPlan(PlanReference.GetValue());
      if(i == null) {
        MessageLog.WriteError(StringTable.CachedString356(), new string[] {PlanReference.GetValue()});
        CommandBase.FlushOutput();
        return;
      }
      if(!(i is TorbeRo.Backup.Engine.Plan.Plan)) {
        MessageLog.WriteError(StringTable.CachedString211());
        CommandBase.FlushOutput();
        return;
      }
      Plan = (TorbeRo.Backup.Engine.Plan.Plan)i.CreatePlanCopy();
      TargetAccount = i.GetActualConnection();
      PlanItemList = ((TorbeRo.Backup.Engine.Plan.Plan)(Plan)).Items;
      // New items are appended only when the copy does not already contain them. For example, if
      // the copy holds {A,B} and the options give {B,C}, the result is {A,B,C}. FindAll finishes
      // before AddRange runs, so Contains is checked against the original items only.
      PlanItemList.AddRange(h.FindAll(item => !PlanItemList.Contains(item)));
    } else {
      // Create path. A new plan starts with encryption set to None, and
      // ApplyEncryptionAndStorageSettings may change that later.
      SetPlan( new TorbeRo.Backup.Engine.Plan.Plan());
      base.GetPlan().EncryptionAlgorithm = TorbeRo.Base.Encryption.EncryptionAlgorithm.None;
    }
    // The account options decide the final target, replacing any value taken from an edited plan.
    // A lookup that finds nothing ends the command.
    TargetAccount = FindAccountByNameOrId(AccountNameOption, AccountIdOption, false);
    if(TargetAccount == null) {
      CommandBase.FlushOutput();
      return;
    }
    // Exceptions from applying settings are turned into a logged error so the command ends without
    // saving.
    try {
      if(!ApplyToPlan()) {
        CommandBase.FlushOutput();
        return;
      }
    } catch(System.Exception j) {
      MessageLog.WriteError(j.Message);
      CommandBase.FlushOutput();
      return;
    }
    // The plan is saved only after every step of ApplyToPlan has succeeded.
    PlanManager.SavePlan((TorbeRo.Backup.Engine.Plan.Plan)(Plan), true);
    WriteMessage(StringTable.CachedString357());
    // When PlanSource is given and names an existing plan, the saved plan is started straight
    // away. An unknown name logs an error after the save has already happened and skips the result
    // output.
    if(PlanSource.IsSpecified()) {
      TorbeRo.Backup.Engine.Plan.BasePlan k = PlanManager.FindPlan(PlanSource.GetValue());
      if(k == null) {
        MessageLog.WriteError(StringTable.CachedString329(), new string[] {PlanSource.GetValue()});
        CommandBase.FlushOutput();
        return;
      }
      ((TorbeRo.Backup.Engine.Plan.Plan)(Plan)).Start(false, false);
      WriteMessage(StringTable.CachedString391());
    }
    OutputPlanResult(Plan.ID);
  }
  /// <summary>
  /// Option creation order decides the order of registration with the output writer. Base
  /// initialization runs last, after all options exist.
  /// </summary>
  protected override void InitializeCommand() {
    AddPlanOptions();
    AddBackupPlanOptions();
    UseRansomwareDetection = new CommandOption(StringTable.CachedString392(), StringTable.CachedString393(), StringTable.CachedString179());
    UseRansomwareDetection.GetAliases().Add(StringTable.CachedString394());
    // This option is registered but hidden, and it can also be reached through an added alias.
    UseRansomwareDetection.SetVisible(false);
    GetOutputWriter().Add(UseRansomwareDetection);
    AddDefaultOptions();
    // SimpleMode and CustomPath exist only outside the limited edition. They stay null otherwise,
    // which is why every later use is behind the same edition check.
    if(!EditionInfo.IsLimitedEdition()) {
      SimpleMode = new CommandOption(StringTable.CachedString58(), StringTable.CachedString395(), StringTable.CachedString179());
      GetOutputWriter().Add(SimpleMode);
      CustomPath = new CommandOption(StringTable.CachedString70(), StringTable.CachedString396());
      GetOutputWriter().Add(CustomPath);
    }
    SourceItems = new CommandOption(StringTable.CachedString397(), StringTable.CachedString398());
    GetOutputWriter().Add(SourceItems);
    ItemsSelector = new CommandOption(StringTable.CachedString117(), StringTable.CachedString399());
    GetOutputWriter().Add(ItemsSelector);
    DifferentialUpload = new CommandOption(StringTable.CachedString400(), StringTable.CachedString401(), StringTable.CachedString179());
    GetOutputWriter().Add(DifferentialUpload);
    BackupNtfsPermissions = new CommandOption(StringTable.CachedString402(), StringTable.CachedString403());
    GetOutputWriter().Add(BackupNtfsPermissions);
    AlwaysUseVss = new CommandOption(StringTable.CachedString404(), StringTable.CachedString405(), StringTable.CachedString179());
    GetOutputWriter().Add(AlwaysUseVss);
    ShareReadWriteOnError = new CommandOption(StringTable.CachedString406(), StringTable.CachedString407(), StringTable.CachedString179());
    GetOutputWriter().Add(ShareReadWriteOnError);
    DeleteCloudVersionOnLocalDelete = new CommandOption(StringTable.CachedString408(), StringTable.CachedString409());
    GetOutputWriter().Add(DeleteCloudVersionOnLocalDelete);
    PlanSource = new CommandOption(StringTable.CachedString410(), StringTable.CachedString411());
    PlanSource.SetVisible(false);
    GetOutputWriter().Add(PlanSource);
    BackupEmptyFolders = new CommandOption(StringTable.CachedString412(), StringTable.CachedString413(), StringTable.CachedString179());
    GetOutputWriter().Add(BackupEmptyFolders);
    // The help text for this option is formatted with the current local short date and short time,
    // joined by a separator string.
    BackupAfterDate = new CommandOption(StringTable.CachedString414(), string.Format(StringTable.CachedString415(), System.DateTime.Now.ToShortDateString() + StringTable.CachedString257() + System.DateTime.Now.ToShortTimeString()));
    GetOutputWriter().Add(BackupAfterDate);
    SaveDeletedData = new CommandOption(StringTable.CachedString416(), StringTable.CachedString417(), StringTable.CachedString418());
    GetOutputWriter().Add(SaveDeletedData);
    ExcludeFolders = new CommandOption(StringTable.CachedString419(), StringTable.CachedString420());
    GetOutputWriter().Add(ExcludeFolders);
    IncludeFilters = new CommandOption(StringTable.CachedString421(), StringTable.CachedString422());
    GetOutputWriter().Add(IncludeFilters);
    ExcludeFilters = new CommandOption(StringTable.CachedString423(), StringTable.CachedString424());
    GetOutputWriter().Add(ExcludeFilters);
    IgnoreErrorsOnPathNotFound = new CommandOption(StringTable.CachedString425(), StringTable.CachedString426(), StringTable.CachedString179());
    GetOutputWriter().Add(IgnoreErrorsOnPathNotFound);
    KeepDeletedData = new CommandOption(StringTable.CachedString427(), StringTable.CachedString428(), StringTable.CachedString179());
    GetOutputWriter().Add(KeepDeletedData);
    // Fills all the schedule and retention option fields through out parameters. ApplyToPlan later
    // passes them to ApplySchedule.
    AddReportSettings(out DailySchedule, out WeeklySchedule, out MonthlySchedule, out YearlySchedule, out RetentionMonths, out RetentionPeriod, out RetentionWeeks, out RetentionDays, out RetentionCount, out RetentionYears, out RetentionMax, StringTable.CachedString248());
    base.InitializeCommand();
  }
  
  protected override void OnBeforeExecute() {
    string h = StringTable.CachedString429();
    GetOutputWriter().GetNotes().Add(new CommandNote(h, StringTable.CachedString430()));
  }
  /// <summary>
  /// Checks run in order and the first failure stops execution. Only some of them log their own
  /// error.
  /// </summary>
  protected override bool CanExecute() {
    if(!ValidatePlanTarget()) {
      return false;
    }
    // Include and exclude filters are mutually exclusive. ApplyPlanOptions also uses else-if, so
    // include filters would win.
    if(IncludeFilters.IsSpecified() &&  ExcludeFilters.IsSpecified()) {
      MessageLog.WriteError(StringTable.CachedString431());
      return false;
    }
    // A new plan needs a source of items: the selector, the source-items option, or a preset
    // PlanItemList.
    if(IsCreateMode() && !ItemsSelector.IsSpecified() && !SourceItems.IsSpecified() && PlanItemList == null) {
      MessageLog.WriteError(StringTable.CachedString432());
      return false;
    }
    // The NTFS permissions option is accepted only when its value is a boolean. This returns false
    // without logging an error of its own.
    if(BackupNtfsPermissions.IsSpecified() && !BackupNtfsPermissions.IsBooleanValue(true)) {
      return false;
    }
    if(!ValidateStorageClassOptions()) {
      return false;
    }
    return base.CanExecute();
  }
  /// <summary>
  /// Applies action settings first, then checks and applies the keep-deleted and
  /// delete-on-local-delete options, and finishes with retention settings. Any false return stops
  /// ApplyToPlan before plan options are applied.
  /// </summary>
  protected bool ValidateDeleteOptions() {
    ApplyActionSettings();
    // h means the keep option was given, i means it was given as true, and j means
    // delete-on-local-delete was given and enabled. Asking to keep and delete at once is rejected.
    bool h = KeepDeletedData != null && KeepDeletedData.IsSpecified();
    bool i = h && KeepDeletedData.IsBooleanValue() && KeepDeletedData.GetBoolValue();
    bool j = DeleteCloudVersionOnLocalDelete.IsSpecified() && DeleteCloudVersionOnLocalDelete.IsEnabled();
    if(i && j) {
      MessageLog.WriteError(StringTable.CachedString433());
      return false;
    }
    // Any keep-deleted setting, true or false, needs a plan that allows it, and Glacier
    // connections reject it entirely.
    if(h && !((TorbeRo.Backup.Engine.Plan.Plan)(Plan)).SaveDeletedDataAllowed) {
      MessageLog.WriteError(StringTable.CachedString434());
      return false;
    }
    if(h && (TargetAccount is TorbeRo.Backup.Engine.Cloud.Connection.GlacierConnection || TargetAccount is TorbeRo.Backup.Engine.Cloud.Connection.GlacierChineseConnection)) {
      MessageLog.WriteError(StringTable.CachedString435());
      return false;
    }
    if(DeleteCloudVersionOnLocalDelete.IsSpecified()) {
      if(DeleteCloudVersionOnLocalDelete.IsEnabled()) {
        ((TorbeRo.Backup.Engine.Plan.Plan)(Plan)).DeleteCloudVersionIfDeletedLocally = true;
        ((TorbeRo.Backup.Engine.Plan.Plan)(Plan)).DeleteIfDeletedLocallyAfter = DeleteCloudVersionOnLocalDelete.GetIntValue();
        // When editing, turning on cloud deletion switches off an existing keep-deleted setting
        // and logs a warning. For example, a stored plan with SaveDeletedDataInCloud=true plus
        // only the delete option ends with SaveDeletedDataInCloud=false.
        if(IsEditMode() && ((TorbeRo.Backup.Engine.Plan.Plan)(Plan)).SaveDeletedDataAllowed && ((TorbeRo.Backup.Engine.Plan.Plan)(Plan)).SaveDeletedDataInCloud) {
          ((TorbeRo.Backup.Engine.Plan.Plan)(Plan)).SaveDeletedDataInCloud = false;
          MessageLog.WriteWarning(StringTable.CachedString436());
        }
      } else {
        ((TorbeRo.Backup.Engine.Plan.Plan)(Plan)).DeleteCloudVersionIfDeletedLocally = false;
      }
    }
    if(h) {
      // GetBoolValue throwing on a non-boolean value is reported as an error instead of escaping.
      try {
        ((TorbeRo.Backup.Engine.Plan.Plan)(Plan)).SaveDeletedDataInCloud = KeepDeletedData.GetBoolValue();
      } catch(System.Exception) {
        MessageLog.WriteError(StringTable.CachedString437());
        return false;
      }
      // The mirror case: when editing, enabling keep-deleted switches off a stored
      // delete-on-local-delete setting and logs a warning.
      if(IsEditMode() && ((TorbeRo.Backup.Engine.Plan.Plan)(Plan)).DeleteCloudVersionIfDeletedLocally && ((TorbeRo.Backup.Engine.Plan.Plan)(Plan)).SaveDeletedDataInCloud) {
        ((TorbeRo.Backup.Engine.Plan.Plan)(Plan)).DeleteCloudVersionIfDeletedLocally = false;
        MessageLog.WriteWarning(StringTable.CachedString438());
      }
    }
    ApplyRetentionSettings();
    return true;
  }
  public bool ApplyToPlan() {
    TorbeRo.Backup.Engine.Plan.Plan h = (TorbeRo.Backup.Engine.Plan.Plan)(Plan);
    if(ActiveSetting.IsSpecified()) {
      ((TorbeRo.Backup.Engine.Plan.BasePlan)(h)).Name = ActiveSetting.GetValue();
    }
    ((TorbeRo.Backup.Engine.Plan.BasePlan)(h)).ConnectionID = TargetAccount.ID;
    // Items are assigned before the delete options are validated, and name and connection are set
    // first as well.
    h.Items = PlanItemList;
    if(!ValidateDeleteOptions()) {
      return false;
    }
    ApplyPlanOptions();
    if(!ApplyScheduleSettings()) {
      return false;
    }
    // The force-full schedule and every schedule or retention option go to ApplySchedule, and any
    // false result stops the command before saving.
    if(!ApplySchedule(h.ForceFullSchedule, DailySchedule, WeeklySchedule, RetentionDays, RetentionCount, RetentionPeriod, RetentionWeeks, YearlySchedule, RetentionMonths, MonthlySchedule, RetentionYears, RetentionMax)) {
      return false;
    }
    if(((TorbeRo.Backup.Engine.Plan.BasePlan)(h)).Schedule.Enabled) {
      WriteFormatted(StringTable.CachedString360(), new object[] {((TorbeRo.Backup.Engine.Plan.BasePlan)(h)).Schedule});
    }
    if(h.ForceFullSchedule.Enabled) {
      // The message for the force-full schedule depends on whether differential upload is on.
      WriteFormatted(!h.UseDifferentialUpload ? StringTable.CachedString440() : StringTable.CachedString439(), new object[] {h.ForceFullSchedule});
    }
    return true;
  }
  /// <summary>
  /// Copies each specified option onto the plan and echoes the applied value. Unspecified options
  /// leave the plan's current values untouched, which is what keeps unrelated settings intact when
  /// editing. The method returns nothing, so errors logged here do not by themselves stop the save.
  /// </summary>
  protected void ApplyPlanOptions() {
    TorbeRo.Backup.Engine.Plan.Plan h = (TorbeRo.Backup.Engine.Plan.Plan)(Plan);
    if(IncludeFilters.IsSpecified()) {
      h.BackupFilter.FilterType = TorbeRo.Backup.Engine.Utils.FilterTypes.Include;
      string[] i = IncludeFilters.GetValues();
      // Filters are appended to any existing ones. Excluded folders below are cleared and replaced
      // instead.
      h.BackupFilter.Filters.AddRange((System.Collections.Generic.IEnumerable<string>)i);
      WriteFormatted(StringTable.CachedString441(), new string[] {string.Join(StringTable.CachedString81(), i)});
    } else if(ExcludeFilters.IsSpecified()) {
      h.BackupFilter.FilterType = TorbeRo.Backup.Engine.Utils.FilterTypes.Exclude;
      string[] j = ExcludeFilters.GetValues();
      h.BackupFilter.Filters.AddRange((System.Collections.Generic.IEnumerable<string>)j);
      WriteFormatted(StringTable.CachedString442(), new string[] {string.Join(StringTable.CachedString81(), j)});
    }
    if(ExcludeFolders.IsSpecified()) {
      h.ExcludeFodlerList.Clear();
      h.ExcludeFodlerList.AddRange((System.Collections.Generic.IEnumerable<string>)ExcludeFolders.GetValues());
      WriteFormatted(StringTable.CachedString443(), new string[] {string.Join(StringTable.CachedString81(), ExcludeFolders.GetValues())});
    }
    if(DifferentialUpload.IsSpecified()) {
      // A non-boolean value turns differential upload off and logs an error, while processing goes
      // on.
      if(!DifferentialUpload.IsBooleanValue()) {
        h.UseDifferentialUpload = false;
        MessageLog.WriteError(StringTable.CachedString444());
      } else {
        h.UseDifferentialUpload = DifferentialUpload.GetBoolValue();
        WriteFormatted(StringTable.CachedString445(), new object[] {DifferentialUpload.GetBoolValue()} );
      }
    }
    if(SaveDeletedData.IsSpecified() && SaveDeletedData.IsBooleanValue(true)) {
      // IncludeSystemAndHidden is set to the negation of this option's value.
      h.BackupFilter.IncludeSystemAndHidden = !SaveDeletedData.GetBoolValue();
      WriteFormatted(StringTable.CachedString446(), new object[] {!h.BackupFilter.IncludeSystemAndHidden} );
    }
    if(CompressionToggle.IsSpecified()) {
      // Specifying the compression option sets the compression filter type to None, whatever its
      // value.
      h.CompressionFilter.FilterType = TorbeRo.Backup.Engine.Utils.FilterTypes.None;
    }
    if(ShareReadWriteOnError.IsSpecified()) {
      h.UseShareReadWriteModeOnError = ShareReadWriteOnError.GetBoolValue();
      WriteFormatted(StringTable.CachedString447(), new string[] {h.UseShareReadWriteModeOnError.ToString()});
    }
    if(BackupEmptyFolders.IsSpecified()) {
      h.BackupEmptyFolders = BackupEmptyFolders.GetBoolValue();
      WriteFormatted(StringTable.CachedString448(), new string[] {h.BackupEmptyFolders.ToString()});
    }
    if(!EditionInfo.IsLimitedEdition()) {
      if(SimpleMode.IsSpecified()) {
        h.IsSimple = SimpleMode.GetBoolValue();
        WriteFormatted(StringTable.CachedString449(), new string[] {h.IsSimple.ToString()});
      }
      if(CustomPath.IsSpecified()) {
        // A custom path forces simple mode. An explicit simple-mode value of false conflicts with
        // this and logs an error, but the custom path is kept.
        h.IsSimple = true;
        h.CustomPath = CustomPath.GetValue();
        WriteFormatted(StringTable.CachedString450(), new string[] {h.CustomPath});
        if(SimpleMode.IsSpecified() && !SimpleMode.GetBoolValue()) {
          MessageLog.WriteError(StringTable.CachedString451());
        }
      }
      if(h.IsSimple && EncryptionToggle.IsSpecified()) {
        MessageLog.WriteError(StringTable.CachedString452());
      }
    }
    if(AlwaysUseVss.IsSpecified()) {
      h.AlwaysUseVSS = AlwaysUseVss.GetBoolValue();
      WriteFormatted(StringTable.CachedString453(), new string[] {h.AlwaysUseVSS.ToString()});
    }
    if(BackupAfterDate.IsSpecified()) {
      System.DateTime j;
      // The date is parsed in the current culture as local time and stored in UTC. For example,
      // 10:00 local in a UTC+2 zone is stored as 08:00 UTC. Unparsable input logs an error and
      // leaves BackupOnlyAfterUTC unchanged.
      if(System.DateTime.TryParse(BackupAfterDate.GetValue(), System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.AssumeLocal, out j)) {
        h.BackupOnlyAfterUTC = j.ToUniversalTime();
        WriteFormatted(StringTable.CachedString454(), new object[] {j} );
      } else {
        MessageLog.WriteError(StringTable.CachedString455(), new string[] { BackupAfterDate.GetValue()});
        WriteMessage(StringTable.CachedString403());
      }
    }
    if(IgnoreErrorsOnPathNotFound.IsSpecified()) {
      h.UseIgnoreErrorsOnPathNotFound = IgnoreErrorsOnPathNotFound.GetBoolValue();
      WriteFormatted(StringTable.CachedString456(), new string[] {h.UseIgnoreErrorsOnPathNotFound.ToString()});
    }
    WriteMessage(StringTable.CachedString25());
    if(BackupNtfsPermissions.IsSpecified()) {
      // CanExecute has already required a boolean value here.
      h.BackupNTFSPermissions = BackupNtfsPermissions.GetBoolValue();
    }
    if(PlanTagOption.IsSpecified()) {
      ((TorbeRo.Backup.Engine.Plan.BasePlan)(h)).Tag = PlanTagOption.GetValue();
    }
    if(UseRansomwareDetection.IsSpecified()) {
      // Same handling as differential upload: a non-boolean value disables the feature and logs an
      // error.
      if(!UseRansomwareDetection.IsBooleanValue()) {
        ((TorbeRo.Backup.Engine.Plan.BaseBackupPlan)(h)).UseRansomwareDetection = false;
        MessageLog.WriteError(StringTable.CachedString457());
      } else {
        ((TorbeRo.Backup.Engine.Plan.BaseBackupPlan)(h)).UseRansomwareDetection = UseRansomwareDetection.GetBoolValue();
        WriteFormatted(StringTable.CachedString458(), new object[] {UseRansomwareDetection.GetBoolValue()} );
      }
    }
    // Encryption and storage settings are applied last, after simple mode and the other options
    // have been set.
    ApplyEncryptionAndStorageSettings();
  }
  public void OutputPlanResult(System.Guid h) {
    // Nothing is written unless structured output was requested. The errors and warnings gathered
    // during the run are copied, then the object is serialized as JSON or the other format and
    // sent to standard output.
    if(CommandContext.IsStructuredOutput) {
      PlanOutput.Result = GetResultMessage();
      PlanOutput.Errors = CommandContext.ErrorOutput.Errors;
      PlanOutput.Warnings = CommandContext.ErrorOutput.Warnings;
      PlanOutput.Id = h;
      CommandContext.OutputText = OutputFormatter<TorbeRo.Backup.CommandLine.Output.PlanOutputObject>.GetString(PlanOutput, CommandContext.IsJsonFormat);
      TorbeRo.Backup.CommandLine.Output.CommandOutput.ToOutputContentType(CommandContext.IsJsonFormat, TorbeRo.Backup.CommandLine.Output.OutputType.StdOut);
      TorbeRo.Backup.CommandLine.Output.CommandOutput.ToOutput(CommandContext.OutputText, CommandContext.IsJsonFormat, TorbeRo.Backup.CommandLine.Output.OutputType.StdOut);
      // Clearing resets the shared PlanOutput object so a later call does not carry over old
      // values.
      PlanOutput.Clear();
    }
  }
}
