/*
 * Implements a settings command: it declares command-line options, reads which ones were given,
 * and writes the results into EngineSettings.Instance and LicenseData.Instance. InitializeCommand
 * registers the options with the base class's output writer. Some are registered only when
 * advancedMode is set or when the edition checks pass. OnExecute then goes through the options in
 * a fixed order, validating each, reporting results through WriteMessage and WriteFormatted, and
 * saving once near the end. Advanced-only fields stay null unless advancedMode was true when
 * InitializeCommand ran, and OnExecute reads them only under the same flag, so the flag must not
 * change between the two. ParseArguments is a separate path that builds its own writer for
 * notification email options and saves them directly.
 */
using System;
using System.Linq;
using App.Resources;

/// <summary>
/// Option fields are assigned in InitializeCommand and read in OnExecute. The edition, bandwidth,
/// chunk size, transfer and retention fields may stay null, depending on the conditions checked
/// there.
/// </summary>
public class SettingsPage : CommandBase
{
    //Bandwidth settings
    private CommandOption bandwidthOption;

    //Memory settings
    private CommandOption chunkSizeOption;
    /// <summary>
    /// Advanced only. OnExecute accepts integers from 1 to 99 inclusive and reports any other value
    /// as invalid.
    /// </summary>
    private CommandOption simultaneousTransfersOption;

    //Retention, edition and proxy settings
    private CommandOption retentionTimeOption;
    /// <summary>
    /// Advanced only. Accepts the StringTable.Df() keyword, which is stored as int.MaxValue, or an
    /// integer.
    /// </summary>
    private CommandOption retentionVersionsOption;
    /// <summary>
    /// Advanced only. Parsed as a TimeSpan, and TimeSpan.MaxValue is reported with the DF() text
    /// instead of its numeric form.
    /// </summary>
    private CommandOption retentionDelayOption;
    private CommandOption historyRetentionTimeOption;
    /// <summary>
    /// Advanced only. Uses the same Df() keyword handling as retentionVersionsOption but writes the
    /// history record count.
    /// </summary>
    private CommandOption historyRecordsOption;
    /// <summary>
    /// Stays null unless InitializeCommand finds EditionInfo.ad() true, no default edition defined,
    /// and more than one entry in LicenseProduct.A().a(). OnExecute null-checks it for that reason.
    /// </summary>
    private CommandOption editionOption;
    /// <summary>
    /// Must match one of three StringTable values. The first clears UseProxy; the other two set
    /// UseProxy and choose UseDefault true or false.
    /// </summary>
    private CommandOption proxyTypeOption;
    private CommandOption proxyAddressOption;
    private CommandOption proxyPortOption;
    private CommandOption proxyAuthOption;
    private CommandOption proxyDomainOption;
    private CommandOption proxyUserOption;
    /// <summary>
    /// The value is stored in the proxy settings, but the confirmation message does not echo it.
    /// </summary>
    private CommandOption proxyPasswordOption;

    //Logging, user mode and folder settings
    private CommandOption loggingOption;
    /// <summary>
    /// Hidden. When given, OnExecute handles it alone and returns before any other setting is
    /// applied or saved.
    /// </summary>
    private CommandOption userModeOption;
    /// <summary>
    /// When given an existing folder, OnExecute copies the current database file there, deletes the
    /// old one and repoints DatabaseFilePath.
    /// </summary>
    private CommandOption databaseFolderOption;
    /// <summary>
    /// Always constructed, but registered with the writer only when EditionInfo.aC() is true.
    /// </summary>
    private CommandOption mssqlFolderOption;
    private CommandOption reservedOption;
    /// <summary>
    /// Hidden. OnExecute applies it to the static DefaultSettingsFolder before any instance setting
    /// is changed.
    /// </summary>
    private CommandOption settingsFolderOption;
    /// <summary>
    /// Hidden. When given, OnExecute only tries to load an assembly from the executing assembly's
    /// folder and returns without saving settings.
    /// </summary>
    private CommandOption loadEngineOption;

    //Miscellaneous settings
    private CommandOption defaultProductOption;
    /// <summary>
    /// Accepts a boolean. The result message shows StringTable.Kt() for true and StringTable.KT()
    /// for false.
    /// </summary>
    private CommandOption ignoreSslOption;
    /// <summary>
    /// Hidden. Acted on last, after the final settings save, by calling LicenseApi.L().
    /// </summary>
    private CommandOption licenseInfoOption;
    /// <summary>
    /// Set by ApplyAdvancedMode before Run. It gates creation of the advanced options in
    /// InitializeCommand, their handling in OnExecute, and the extra note in OnBeforeExecute.
    /// </summary>
    private bool advancedMode;

    /// <summary>
    /// Builds a new option on every call and replaces CommandWord with it.
    /// </summary>
    public CommandOption CreateCommandWord()
    {
        CommandWord = new CommandOption(StringTable.Qk(), StringTable.QL());
        // The aliases go onto the freshly built instance, so repeated calls do not stack duplicate
        // aliases on one object.
        CommandWord.GetAliases().Add(StringTable.CachedString588());
        CommandWord.GetAliases().Add(StringTable.Ql());
        return CommandWord;
    }

    /// <summary>
    /// Creates each option, sets aliases or visibility, and adds it to the base output writer;
    /// base.InitializeCommand runs last, after every option has been added.
    /// </summary>
    protected override void InitializeCommand()
    {
        // The edition option is offered only when EditionInfo.ad() is true and
        // TordaFenBackupConfig.DefaultEditionIsDefined is false.
        if (EditionInfo.ad() && !TorbeRo.Backup.Engine.Utils.TordaFenBackupConfig.DefaultEditionIsDefined)
        {
            // With one entry or none in LicenseProduct.A().a() there is nothing to choose between,
            // so editionOption stays null.
            if (LicenseProduct.A().a().Count > 1)
            {
                var rtllist = LicenseProduct.A().B();
                // The help list comes from B(), while OnExecute matches against a(). Each item
                // here contributes its b() value.
                var rtlistTrimmed = rtllist.Select((ProductItem p) => (p.b())).ToList();

                // The third argument joins those values with the StringTable.Bh() separator. For
                // items x, y and z it gives one string: x, separator, y, separator, z.
                editionOption = new CommandOption(StringTable.Mq(), StringTable.QM(), string.Join(StringTable.Bh(), rtlistTrimmed));
                base.GetOutputWriter().Add(editionOption);
            }
        }

        // In normal mode bandwidthOption stays null, and OnExecute reaches it only under the same
        // flag.
        if (advancedMode)
        {
            bandwidthOption = new CommandOption(StringTable.Qm(), StringTable.QN(), StringTable.Qn());
            bandwidthOption.GetAliases().Add(StringTable.QO());
            base.GetOutputWriter().Add(bandwidthOption);
        }

        // The seven proxy options are created and registered in every mode.
        proxyTypeOption = new CommandOption(StringTable.Qo(), StringTable.QP(), StringTable.Qp());
        base.GetOutputWriter().Add(proxyTypeOption);

        proxyAddressOption = new CommandOption(StringTable.QQ(), StringTable.Qq());
        base.GetOutputWriter().Add(proxyAddressOption);

        proxyPortOption = new CommandOption(StringTable.QR(), StringTable.Qr());
        base.GetOutputWriter().Add(proxyPortOption);

        proxyAuthOption = new CommandOption(StringTable.QS(), StringTable.Qs(), StringTable.BX());
        base.GetOutputWriter().Add(proxyAuthOption);

        proxyDomainOption = new CommandOption(StringTable.CachedString540(), StringTable.QT());
        base.GetOutputWriter().Add(proxyDomainOption);

        proxyUserOption = new CommandOption(StringTable.Qt(), StringTable.QU());
        base.GetOutputWriter().Add(proxyUserOption);

        proxyPasswordOption = new CommandOption(StringTable.Qu(), StringTable.QV());
        base.GetOutputWriter().Add(proxyPasswordOption);

        // Chunk size, transfer count and all five retention options share this gate, so all seven
        // stay null in normal mode.
        if (advancedMode)
        {
            chunkSizeOption = new CommandOption(StringTable.Qv(), StringTable.QW(), StringTable.Qw());
            base.GetOutputWriter().Add(chunkSizeOption);

            simultaneousTransfersOption = new CommandOption(StringTable.MN(), StringTable.QX(), StringTable.Qx());
            simultaneousTransfersOption.GetAliases().Add(StringTable.QY());
            base.GetOutputWriter().Add(simultaneousTransfersOption);

            // Retention time, retention delay and history time pass the same StringTable.cO()
            // third argument and are all parsed as TimeSpan. Versions and records share cp() and
            // are parsed as integers or the Df() keyword.
            retentionTimeOption = new CommandOption(StringTable.cN(), StringTable.cn(), StringTable.cO());
            base.GetOutputWriter().Add(retentionTimeOption);

            retentionDelayOption = new CommandOption(StringTable.cR(), StringTable.cr(), StringTable.cO());
            base.GetOutputWriter().Add(retentionDelayOption);

            retentionVersionsOption = new CommandOption(StringTable.co(), StringTable.cP(), StringTable.cp());
            base.GetOutputWriter().Add(retentionVersionsOption);

            historyRetentionTimeOption = new CommandOption(StringTable.Qy(), StringTable.QZ(), StringTable.cO());
            base.GetOutputWriter().Add(historyRetentionTimeOption);

            historyRecordsOption = new CommandOption(StringTable.Qz(), StringTable.qA(), StringTable.cp());
            base.GetOutputWriter().Add(historyRecordsOption);
        }

        loggingOption = new CommandOption(StringTable.ab(), StringTable.qa(), StringTable.qB());
        loggingOption.GetAliases().Add(StringTable.qb());
        base.GetOutputWriter().Add(loggingOption);

        userModeOption = new CommandOption(StringTable.qC(), StringTable.qc(), StringTable.qD());
        userModeOption.SetVisible(false);
        base.GetOutputWriter().Add(userModeOption);

        databaseFolderOption = new CommandOption(StringTable.qd(), StringTable.qE());
        databaseFolderOption.GetAliases().Add(StringTable.qe());
        base.GetOutputWriter().Add(databaseFolderOption);

        mssqlFolderOption = new CommandOption(StringTable.qF(), StringTable.qf());

        // The option object exists either way, so OnExecute can call IsSpecified on it without a
        // null check even when it was never registered.
        if (EditionInfo.aC())
        {
            base.GetOutputWriter().Add(mssqlFolderOption);
        }

        reservedOption = new CommandOption(StringTable.qG(), StringTable.qg(), true);
        reservedOption.SetVisible(false);
        base.GetOutputWriter().Add(reservedOption);

        settingsFolderOption = new CommandOption(StringTable.qH(), StringTable.qh());
        settingsFolderOption.SetVisible(false);
        base.GetOutputWriter().Add(settingsFolderOption);

        loadEngineOption = new CommandOption(StringTable.qI(), StringTable.qi());
        loadEngineOption.SetVisible(false);
        base.GetOutputWriter().Add(loadEngineOption);

        defaultProductOption = new CommandOption(StringTable.qJ(), StringTable.qj());
        defaultProductOption.SetVisible(false);
        base.GetOutputWriter().Add(defaultProductOption);

        ignoreSslOption = new CommandOption(StringTable.qK(), StringTable.qk(), StringTable.bl());
        base.GetOutputWriter().Add(ignoreSslOption);

        licenseInfoOption = new CommandOption(StringTable.qL(), StringTable.ql());
        licenseInfoOption.SetVisible(false);
        base.GetOutputWriter().Add(licenseInfoOption);

        // Runs after every option above has been added to the writer.
        base.InitializeCommand();
    }

    /// <summary>
    /// A given defaultProductOption bypasses the base check. This matches OnExecute, which handles
    /// that option first and returns.
    /// </summary>
    protected override bool CanExecute()
    {
        if (defaultProductOption.IsSpecified() == true)
        {
            return true;
        }
        else
            return base.CanExecute();
    }

    protected override string GetCommandName()
    {
        return StringTable.qM();
    }

    /// <summary>
    /// The note is added only in advanced mode, before OnExecute runs.
    /// </summary>
    protected override void OnBeforeExecute()
    {
        if (advancedMode)
        {
            base.GetOutputWriter().GetNotes().Add(
                new CommandNote(StringTable.qm(), StringTable.qN()));
        }
    }

    /// <summary>
    /// The default product, user mode and engine loading options each return early, so when several
    /// are combined only the first one in this order runs. Otherwise each given option updates the
    /// in-memory settings. Invalid values are reported and skipped while the rest still apply, and
    /// everything is saved once near the end.
    /// </summary>
    protected override void OnExecute()
    {
        // Stores the raw value as DefaultProductID without matching it against the product list,
        // saves license data, and skips everything else.
        if (defaultProductOption.IsSpecified() == true)
        {
            TorbeRo.Backup.Engine.LicenseData.Instance.DefaultProductID = defaultProductOption.GetValue();
            TorbeRo.Backup.Engine.LicenseData.Instance.Save();
            return;
        }

        if (userModeOption.IsSpecified() == true)
        {
            // Stays null when the requested mode is already active or the value is not recognised,
            // which skips activation below. For example, asking for qn() while CommonUserMode is
            // already true prints qO() and leaves it null.
            bool? isCommonUserMode = null;
            // Both accepted values are compared with OrdinalIgnoreCase, so letter case in the
            // argument does not matter.
            if (string.Compare(userModeOption.GetValue(), StringTable.qn(), StringComparison.OrdinalIgnoreCase) == 0)
            {
                if (TorbeRo.Backup.Engine.LicenseData.Instance.CommonUserMode == true)
                {
                    WriteMessage(StringTable.qO());
                }
                else
                {
                    isCommonUserMode = true;
                }
            }
            else
                if (string.Compare(userModeOption.GetValue(), StringTable.qo(), StringComparison.OrdinalIgnoreCase) == 0)
                {
                    if (TorbeRo.Backup.Engine.LicenseData.Instance.CommonUserMode == false)
                    {
                        WriteMessage(StringTable.qP());
                    }
                    else
                    {
                        isCommonUserMode = false;
                    }
                }
                else
                {
                    // Any value other than the two accepted ones is echoed back with the qp() text
                    // and changes nothing.
                    WriteFormatted(StringTable.qp(), userModeOption.GetValue());
                }

            // Before activation, logging is set to NoLog and the logger is stopped; nothing in
            // this method restarts it.
            if (isCommonUserMode.HasValue)
            {
                TorbeRo.Base.TordaFenLogger.LoggingLevel = TorbeRo.Base.LoggingLevel.NoLog;
                TorbeRo.Base.TordaFenLogger.Stop();

                LicenseActivator activator = new LicenseActivator();
                // Exceptions from the activator are caught and shown with their message. A false
                // result prints nothing.
                try
                {
                    if (activator.A(isCommonUserMode.Value) == true)
                    {
                        WriteMessage(StringTable.qQ());
                        WriteMessage(StringTable.qq());
                    }
                }
                catch (Exception ex)
                {
                    WriteFormatted(StringTable.qR(), ex.Message);
                }
            }

            // Returns without saving EngineSettings, so any other options given along with the
            // user mode are ignored.
            return;
        }

        if (loadEngineOption.IsSpecified() == true)
        {
            try
            {
                // The path is the directory of the executing assembly joined with the
                // StringTable.qr() file name.
                string enginePath = System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location),
                    StringTable.qr());
                System.Reflection.Assembly.LoadFrom(enginePath);
                WriteMessage(StringTable.qS());
            }
            catch (Exception ex)
            {
                // Writes the exception type name and then its message. Both the file-not-found
                // branch and the other exceptions end in a return, so this path never reaches the
                // settings below.
                MessageLog.WriteError(ex.GetType().ToString());
                MessageLog.WriteError(ex.Message);

                if (ex is System.IO.FileNotFoundException || ex is System.IO.FileLoadException)
                {
                    return;
                }
            }
            return;
        }

        if (settingsFolderOption.IsSpecified() == true)
        {
            // Applied first among the settings, and not reported back to the user.
            TorbeRo.Backup.Engine.EngineSettings.DefaultSettingsFolder = settingsFolderOption.GetValue();
        }

        if (advancedMode == true)
        {
            if (bandwidthOption.IsSpecified())
            {
                // The false check comes first, so a value that reads as false disables the limit
                // instead of being parsed as a number.
                if (bandwidthOption.IsFalseValue())
                {
                    TorbeRo.Backup.Engine.EngineSettings.Instance.Bandwidth.BandwidthLimitEnabled = false;
                    WriteMessage(StringTable.qs());
                }
                else
                    if (bandwidthOption.TryParseInt())
                    {
                        TorbeRo.Backup.Engine.EngineSettings.Instance.Bandwidth.BandwidthLimitEnabled = true;
                        // The confirmation reads the value back from the settings object rather
                        // than from the option.
                        TorbeRo.Backup.Engine.EngineSettings.Instance.Bandwidth.BandwidthLimit = bandwidthOption.GetIntValue();
                        WriteFormatted(StringTable.qT(), 
                            TorbeRo.Backup.Engine.EngineSettings.Instance.Bandwidth.BandwidthLimit);
                    }
                    else
                    {
                        bandwidthOption.ReportInvalid();
                    }
            }

            if (chunkSizeOption.IsSpecified())
            {
                if (chunkSizeOption.TryParseInt())
                {
                    int i = chunkSizeOption.GetIntValue();
                    // The accepted range is 1024 to 5242880 (5 * 1024 * 1024) inclusive. Values
                    // outside it are reported as invalid and the setting is left unchanged.
                    if (i < 1024 || i > 1024 * 1024 * 5)
                    {
                        chunkSizeOption.ReportInvalid();
                    }
                    else
                    {
                        int chunkSize = chunkSizeOption.GetIntValue();
                        // The clamp raises anything below 5120 to 5120, so 2048 passes the check
                        // above but is stored as 5120. The Min step cannot lower a value the check
                        // already allowed.
                        chunkSize = Math.Max(1024 * 5, chunkSize);
                        chunkSize = Math.Min(1024 * 1024 * 5, chunkSize);

                        TorbeRo.Backup.Engine.EngineSettings.Instance.ChunkSizeKB = chunkSize;

                        WriteFormatted(StringTable.qt(), 
                            TorbeRo.Backup.Engine.EngineSettings.Instance.ChunkSizeKB);
                    }
                }
                else
                {
                    chunkSizeOption.ReportInvalid();
                }
            }

            if (simultaneousTransfersOption.IsSpecified())
            {
                if (simultaneousTransfersOption.TryParseInt())
                {
                    int i = simultaneousTransfersOption.GetIntValue();
                    // Accepts 1 to 99 inclusive, so 0 and 100 are both reported as invalid.
                    if (i < 1 || i > 99)
                    {
                        simultaneousTransfersOption.ReportInvalid();
                    }
                    else
                    {
                        TorbeRo.Backup.Engine.EngineSettings.Instance.RealSimultaneousTransfers = simultaneousTransfersOption.GetIntValue();
                        WriteFormatted(StringTable.qU(),
                            TorbeRo.Backup.Engine.EngineSettings.Instance.RealSimultaneousTransfers);
                    }
                }
                else
                {
                    simultaneousTransfersOption.ReportInvalid();
                }
            }
        }

        if (proxyTypeOption.IsSpecified())
        {
            string[] validSets = new string[] { StringTable.KT(), StringTable.qu(), StringTable.qV() };
            if (proxyTypeOption.IsOneOf(validSets, true))
            {
                // Compared ignoring case (string.Compare with true). Exactly one branch matches,
                // because IsOneOf already limited the value to these three.
                if (string.Compare(proxyTypeOption.GetValue(), StringTable.KT(), true) == 0)
                {
                    TorbeRo.Backup.Engine.EngineSettings.Instance.Proxer.UseProxy = false;
                }
                else if (string.Compare(proxyTypeOption.GetValue(), StringTable.qu(), true) == 0)
                {
                    TorbeRo.Backup.Engine.EngineSettings.Instance.Proxer.UseProxy = true;
                    TorbeRo.Backup.Engine.EngineSettings.Instance.Proxer.UseDefault = true;
                }
                else if (string.Compare(proxyTypeOption.GetValue(), StringTable.qV(), true) == 0)
                {
                    TorbeRo.Backup.Engine.EngineSettings.Instance.Proxer.UseProxy = true;
                    TorbeRo.Backup.Engine.EngineSettings.Instance.Proxer.UseDefault = false;
                }

                // The confirmation echoes the value as given, lowercased.
                WriteFormatted(StringTable.qv(), proxyTypeOption.GetValue().ToLower());
            }
        }

        if (proxyAddressOption.IsSpecified())
        {
            TorbeRo.Backup.Engine.EngineSettings.Instance.Proxer.Address = proxyAddressOption.GetValue();
            WriteFormatted(StringTable.qW(), proxyAddressOption.GetValue());
        }

        // The port is stored only when TryParseInt(true) accepts the value; otherwise it stays as
        // it was.
        if (proxyPortOption.IsSpecified() && proxyPortOption.TryParseInt(true))
        {
            TorbeRo.Backup.Engine.EngineSettings.Instance.Proxer.Port = proxyPortOption.GetIntValue();
            WriteFormatted(StringTable.qw(), TorbeRo.Backup.Engine.EngineSettings.Instance.Proxer.Port);
        }

        // Stored only when the value is accepted as a boolean; the message reads the stored value
        // back.
        if (proxyAuthOption.IsSpecified() && proxyAuthOption.IsBooleanValue(true))
        {
            TorbeRo.Backup.Engine.EngineSettings.Instance.Proxer.UseAuthentication = proxyAuthOption.GetBoolValue();
            WriteFormatted(StringTable.qX(), TorbeRo.Backup.Engine.EngineSettings.Instance.Proxer.UseAuthentication);
        }

        if (proxyDomainOption.IsSpecified())
        {
            TorbeRo.Backup.Engine.EngineSettings.Instance.Proxer.Domain = proxyDomainOption.GetValue();
            WriteFormatted(StringTable.qx(), proxyDomainOption.GetValue());
        }

        if (proxyUserOption.IsSpecified())
        {
            TorbeRo.Backup.Engine.EngineSettings.Instance.Proxer.User = proxyUserOption.GetValue();
            WriteFormatted(StringTable.qY(), proxyUserOption.GetValue());
        }

        if (proxyPasswordOption.IsSpecified())
        {
            TorbeRo.Backup.Engine.EngineSettings.Instance.Proxer.Password = proxyPasswordOption.GetValue();
            // The password confirmation does not include the value.
            WriteMessage(StringTable.qy());
        }

        if (advancedMode)
        {
            if (retentionTimeOption.IsSpecified() && retentionTimeOption.TryParseTimeSpan(true))
            {
                TorbeRo.Backup.Engine.EngineSettings.Instance.DefaultRetentionTime = retentionTimeOption.GetTimeSpan();
                // TimeSpan.MaxValue is shown as the DE() text instead of its numeric form. History
                // retention time uses the same text, while retention delay uses DF().
                WriteFormatted(StringTable.qZ(), 
                    TorbeRo.Backup.Engine.EngineSettings.Instance.DefaultRetentionTime == TimeSpan.MaxValue ? 
                        StringTable.DE() : TorbeRo.Backup.Engine.EngineSettings.Instance.DefaultRetentionTime.ToString());
            }

            if (retentionDelayOption.IsSpecified() && retentionDelayOption.TryParseTimeSpan(true))
            {
                TorbeRo.Backup.Engine.EngineSettings.Instance.DefaultRetentionDelay = retentionDelayOption.GetTimeSpan();
                WriteFormatted(StringTable.De(), 
                    TorbeRo.Backup.Engine.EngineSettings.Instance.DefaultRetentionDelay == TimeSpan.MaxValue ?
                        StringTable.DF() : TorbeRo.Backup.Engine.EngineSettings.Instance.DefaultRetentionDelay.ToString());
            }

            if (retentionVersionsOption.IsSpecified())
            {
                // The Df() keyword, compared ignoring case, stores int.MaxValue. Any other value
                // must parse as an integer or is reported as invalid.
                if (string.Compare(retentionVersionsOption.GetValue(), StringTable.Df(), true) == 0)
                {
                    TorbeRo.Backup.Engine.EngineSettings.Instance.DefaultRetentionNumberOfVersions = int.MaxValue;
                    WriteMessage(StringTable.qz());
                }
                else
                    if (retentionVersionsOption.TryParseInt())
                    {
                        TorbeRo.Backup.Engine.EngineSettings.Instance.DefaultRetentionNumberOfVersions = retentionVersionsOption.GetIntValue();
                        WriteFormatted(StringTable.RA(), TorbeRo.Backup.Engine.EngineSettings.Instance.DefaultRetentionNumberOfVersions);
                    }
                    else
                    {
                        retentionVersionsOption.ReportInvalid();
                    }
            }

            if (historyRetentionTimeOption.IsSpecified() && historyRetentionTimeOption.TryParseTimeSpan(true))
            {
                TorbeRo.Backup.Engine.EngineSettings.Instance.HistoryDefaultRetentionTime = historyRetentionTimeOption.GetTimeSpan();
                WriteFormatted(StringTable.Ra(),
                    TorbeRo.Backup.Engine.EngineSettings.Instance.HistoryDefaultRetentionTime == TimeSpan.MaxValue ?
                        StringTable.DE() : TorbeRo.Backup.Engine.EngineSettings.Instance.HistoryDefaultRetentionTime.ToString());
            }

            if (historyRecordsOption.IsSpecified())
            {
                // Same keyword rule as retention versions: Df() stores int.MaxValue for the
                // history record count.
                if (string.Compare(historyRecordsOption.GetValue(), StringTable.Df(), true) == 0)
                {
                    TorbeRo.Backup.Engine.EngineSettings.Instance.DefaultRetentionNumberOfHistoryRecords
                        = int.MaxValue;
                    WriteMessage(StringTable.RB());
                }
                else
                    if (historyRecordsOption.TryParseInt())
                    {
                        TorbeRo.Backup.Engine.EngineSettings.Instance.DefaultRetentionNumberOfHistoryRecords 
                            = historyRecordsOption.GetIntValue();
                        WriteFormatted(StringTable.Rb(), TorbeRo.Backup.Engine.EngineSettings.Instance.DefaultRetentionNumberOfHistoryRecords);
                    }
                    else
                    {
                        historyRecordsOption.ReportInvalid();
                    }
            }
        }

        // The null check is needed because editionOption exists only under the conditions in
        // InitializeCommand.
        if (editionOption != null && editionOption.IsSpecified() == true)
        {
            var rtllist = LicenseProduct.A();
            ProductItem rtl =
                rtllist.a().FirstOrDefault((ProductItem p) => (p.B() && 
                string.Compare(editionOption.GetValue(), p.b(), StringComparison.OrdinalIgnoreCase) == 0));
            if (rtl != null)
            {
                TorbeRo.Backup.Engine.LicenseData.Instance.DefaultProductID = rtl.A();
                TorbeRo.Backup.Engine.LicenseData.Instance.Save();
                WriteFormatted(StringTable.Od(), rtl.b());
            }
            else
            {
                // When nothing matches, an error is written and DefaultProductID is left
                // unchanged.
                MessageLog.WriteError(StringTable.MW(), editionOption.GetValue());
            }
        }

        if (loggingOption.IsSpecified() == true)
        {
            // Seven accepted values. KT() maps to NoLog, and the other six pair up: RC() with Rd()
            // for Info, Rc() with RE() for Warning, and RD() with Re() for Error.
            string[] validSets = new string[] { 
                StringTable.KT(), StringTable.RC(), StringTable.Rc(), 
                StringTable.RD(), StringTable.Rd(), StringTable.RE(), StringTable.Re() };
            if (loggingOption.IsOneOf(validSets, true))
            {
                if (string.Compare(loggingOption.GetValue(), StringTable.KT(), true) == 0)
                {
                    TorbeRo.Backup.Engine.EngineSettings.Instance.LoggingLevel =
                        TorbeRo.Base.LoggingLevel.NoLog;
                }
                else if (string.Compare(loggingOption.GetValue(), StringTable.RC(), true) == 0 || string.Compare(loggingOption.GetValue(), StringTable.Rd(), true) == 0)
                {
                    TorbeRo.Backup.Engine.EngineSettings.Instance.LoggingLevel =
                        TorbeRo.Base.LoggingLevel.Info;
                }
                else if (string.Compare(loggingOption.GetValue(), StringTable.Rc(), true) == 0 || string.Compare(loggingOption.GetValue(), StringTable.RE(), true) == 0)
                {
                    TorbeRo.Backup.Engine.EngineSettings.Instance.LoggingLevel =
                        TorbeRo.Base.LoggingLevel.Warning;
                }
                else if (string.Compare(loggingOption.GetValue(), StringTable.RD(), true) == 0 || string.Compare(loggingOption.GetValue(), StringTable.Re(), true) == 0)
                {
                    TorbeRo.Backup.Engine.EngineSettings.Instance.LoggingLevel =
                        TorbeRo.Base.LoggingLevel.Error;
                }
                // Reports the level actually stored in the settings.
                WriteFormatted(StringTable.RF(), TorbeRo.Backup.Engine.EngineSettings.Instance.LoggingLevel);
            }
        }

        if (databaseFolderOption.IsSpecified())
        {
            // An empty value, a folder that does not exist, and an existing folder each get a
            // different message; only the last case changes anything.
            if (string.IsNullOrEmpty(databaseFolderOption.GetValue()))
            {
                WriteMessage(StringTable.Rf());
            }
            else if (!DirectoryHelper.Exists(databaseFolderOption.GetValue()))
            {
                WriteFormatted(StringTable.RG(), databaseFolderOption.GetValue());
            }
            else
            {
                WriteFormatted(StringTable.Rg(), databaseFolderOption.GetValue());
                try
                {
                    // The database service is stopped before the file is touched and restarted in
                    // the finally block, even when a step throws.
                    DatabaseLock.StopService(false, null);

                    bool copiedSuccessfully = true;

                    if (FileHelper.Exists(TorbeRo.Backup.Engine.EngineSettings.CurrentDatabaseFilePath))
                    {
                        try
                        {
                            // Opening the current database for writing and closing it at once
                            // checks that it can be written. A failure sets copiedSuccessfully to
                            // false, which skips the copy and the path change.
                            using (FileHandle handle = FileHelper.Open(TorbeRo.Backup.Engine.EngineSettings.CurrentDatabaseFilePath, System.IO.FileMode.Open, System.IO.FileAccess.Write))
                            {
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Error(StringTable.RH(), ex);
                            WriteFormatted(StringTable.Rh(), ex.Message);
                            copiedSuccessfully = false;
                        }

                        if (copiedSuccessfully)
                        {
                            try
                            {
                                DirectoryHelper.Create(databaseFolderOption.GetValue(), true);
                                // Creates the target folder, then copies the file there under
                                // DATABASE_FILENAME with overwrite set to true.
                                FileHelper.Copy(TorbeRo.Backup.Engine.EngineSettings.CurrentDatabaseFilePath,
                                    PathCombiner.Combine(databaseFolderOption.GetValue(), TorbeRo.Backup.Engine.EngineSettings.DATABASE_FILENAME), true);
                            }
                            catch (Exception ex)
                            {
                                Log.Error(StringTable.RI(), ex);
                                WriteFormatted(StringTable.Ri(), ex.Message);
                                copiedSuccessfully = false;
                            }
                        }

                        if (copiedSuccessfully == true)
                        {
                            try
                            {
                                // The old file is deleted only after a successful copy. A failed
                                // delete is logged as a warning and the new path is still applied.
                                FileHelper.Delete(TorbeRo.Backup.Engine.EngineSettings.CurrentDatabaseFilePath);
                            }
                            catch (Exception ex)
                            {
                                Log.Warn(StringTable.RJ(), ex);
                                WriteFormatted(StringTable.Rj(), ex.Message, TorbeRo.Backup.Engine.EngineSettings.CurrentDatabaseFilePath);
                            }
                        }
                    }

                    // When no current database file exists, copiedSuccessfully stays true and only
                    // the path setting changes.
                    if (copiedSuccessfully)
                    {
                        TorbeRo.Backup.Engine.EngineSettings.Instance.DatabaseFilePath = databaseFolderOption.GetValue();
                        // Saved immediately, separately from the final save at the end of this
                        // method.
                        TorbeRo.Backup.Engine.EngineSettings.Save(false);
                        WriteMessage(StringTable.RK());
                    }
                }
                finally
                {
                    DatabaseLock.StartService(false, null);
                }
            }
        }

        if (mssqlFolderOption.IsSpecified() == true)
        {
            if (string.IsNullOrEmpty(mssqlFolderOption.GetValue()))
            {
                WriteMessage(StringTable.Rf());
            }
            else if (!DirectoryHelper.Exists(mssqlFolderOption.GetValue()))
            {
                WriteFormatted(StringTable.RG(), mssqlFolderOption.GetValue());
            }
            else
            {
                WriteFormatted(StringTable.Rk(), mssqlFolderOption.GetValue());
                try
                {
                    // The folder change is handed to ChangeMSSQLLocalFolder. Errors are shown with
                    // the same Ri() text used for a failed database copy.
                    TorbeRo.Backup.Engine.EngineSettings.Instance.ChangeMSSQLLocalFolder(mssqlFolderOption.GetValue());
                    WriteMessage(StringTable.RL());
                }
                catch (Exception ex)
                {
                    WriteFormatted(StringTable.Ri(), ex.Message);
                }
            }
        }

        if (ignoreSslOption.IsSpecified())
        {
            if (ignoreSslOption.IsBooleanValue(true))
            {
                bool ignoreSsl = ignoreSslOption.GetBoolValue();
                TorbeRo.Backup.Engine.EngineSettings.Instance.IgnoreSSLValidation = ignoreSsl;
                WriteFormatted(StringTable.Rl(), ignoreSsl == true ? StringTable.Kt() : StringTable.KT());
            }
        }

        // ErrorCount is read from the writer and shown when it is above zero. The save below runs
        // regardless.
        int warnings = base.GetOutputWriter().ErrorCount;
        if (warnings > 0)
        {
            WriteFormatted(StringTable.l(), warnings);
        }

        // One save covers every instance setting changed above. A failure prints two messages, and
        // no exception escapes.
        try
        {
            TorbeRo.Backup.Engine.EngineSettings.Save(false);
            WriteMessage(StringTable.RM());
        }
        catch (Exception ex)
        {
            WriteMessage(StringTable.Rm());
            WriteMessage(ex.Message);
        }

        if (licenseInfoOption.IsSpecified() == true)
        {
            // Runs after the save, whether or not the save succeeded.
            LicenseApi.L();
        }
    }

    public void ApplyAdvancedMode(bool advancedMode, string[] args)
    {
        // The flag is stored before Run, so one value is in effect for the whole command run.
        this.advancedMode = advancedMode;
        Run(args);
    }

    public CommandOption CreateAdvancedCommandWord()
    {
        // Builds a new option on each call without storing it in CommandWord. The description has
        // a newline appended.
        return new CommandOption(StringTable.RN(), StringTable.Rn() + Environment.NewLine);
    }

    /// <summary>
    /// Handles notification email settings with a local OutputWriter instead of the base writer
    /// used by InitializeCommand, and writes straight to NotificationSettings. The email is
    /// required and validated, and the edition check must pass; nothing is stored if any of these
    /// checks fails. All changes are saved once at the end.
    /// </summary>
    public void ParseArguments(string[] args)
    {
        var writer = new OutputWriter();
        writer.SetDescription(StringTable.RO());

        //Notification engine settings
        var email = new CommandOption(StringTable.ML(), StringTable.Ro());
        writer.Add(email);

        var notificationUser = new CommandOption(StringTable.dC(), StringTable.RP());
        writer.Add(notificationUser);

        var notificationUseSMTPServer = new CommandOption(StringTable.Rp(), StringTable.RQ(), StringTable.BX());
        writer.Add(notificationUseSMTPServer);

        var notificationServer = new CommandOption(StringTable.Rq(), StringTable.RR());
        writer.Add(notificationServer);

        var notificationServerPort = new CommandOption(StringTable.Rr(), StringTable.RS());
        writer.Add(notificationServerPort);

        var notificationServerSender = new CommandOption(StringTable.Rs(), StringTable.RT());
        writer.Add(notificationServerSender);

        var notificationServerUseSSL = new CommandOption(StringTable.Rt(), StringTable.RU(), StringTable.bl());
        writer.Add(notificationServerUseSSL);

        var notificationServerRequiresAuthentication = new CommandOption(StringTable.Ru(), StringTable.RV(), StringTable.bl());
        writer.Add(notificationServerRequiresAuthentication);

        var notificationServerUser = new CommandOption(StringTable.Rv(), StringTable.RW());
        writer.Add(notificationServerUser);

        var notificationServerPassword = new CommandOption(StringTable.Rw(), StringTable.RX());
        writer.Add(notificationServerPassword);

        // The help option is added to the local writer so that its help text covers these
        // notification options.
        AddHelpOption(StringTable.Rx());
        writer.Add(HelpOption);

        writer.Parse(args);

        // If HandleArguments returns true, the local help text is printed and no setting changes.
        if (base.HandleArguments(args))
        {
            base.WriteOutput(writer.GetHelpText());
            return;
        }

        if (!email.IsSpecified())
        {
            MessageLog.WriteError(StringTable.My());
            return;
        }
        // The IsSpecified check on the next line is always true at this point, because the
        // unspecified case has already returned.
        bool isValidEmail = IsValidEmail(email.GetValue());
        if (email.IsSpecified() && !isValidEmail)
        {
            MessageLog.WriteError(StringTable.RY());
            return;
        }

        // Starts from the stored UseSMTPServer value and overrides it with the given one, so the
        // edition check below uses the value that would be in effect.
        bool notificationUseSMTPServerROV = TorbeRo.Backup.Engine.EngineSettings.Instance.NotificationSettings.UseSMTPServer;
        if (notificationUseSMTPServer.IsSpecified())
        {
            notificationUseSMTPServerROV = notificationUseSMTPServer.GetBoolValue();
        }

        // When EditionInfo.m() is true, that value must be true. Otherwise the method stops before
        // storing anything, including the email.
        if (EditionInfo.m() && !notificationUseSMTPServerROV)
        {
            MessageLog.WriteError(StringTable.Ry());
            return;
        }

        // The email is stored only after all checks have passed.
        TorbeRo.Backup.Engine.EngineSettings.Instance.NotificationSettings.Email = email.GetValue();
        WriteFormatted(StringTable.RZ(), email.GetValue());

        if (notificationUser.IsSpecified())
        {
            TorbeRo.Backup.Engine.EngineSettings.Instance.NotificationSettings.UserName = notificationUser.GetValue();
            WriteFormatted(StringTable.Rz(), notificationUser.GetValue());
        }

        if (notificationUseSMTPServer.IsSpecified())
        {
            // Written only when given; otherwise the stored value was only read for the check
            // above.
            TorbeRo.Backup.Engine.EngineSettings.Instance.NotificationSettings.UseSMTPServer = notificationUseSMTPServerROV;
            WriteFormatted(StringTable.rA(), notificationUseSMTPServerROV);
        }

        if (notificationServer.IsSpecified())
        {
            TorbeRo.Backup.Engine.EngineSettings.Instance.NotificationSettings.Server = notificationServer.GetValue();
            WriteFormatted(StringTable.ra(), notificationServer.GetValue());
        }

        // The port is stored only when TryParseInt(true) accepts the value.
        if (notificationServerPort.IsSpecified() && notificationServerPort.TryParseInt(true))
        {
            TorbeRo.Backup.Engine.EngineSettings.Instance.NotificationSettings.Port = notificationServerPort.GetIntValue();
            WriteFormatted(StringTable.rB(), TorbeRo.Backup.Engine.EngineSettings.Instance.NotificationSettings.Port);
        }

        if (notificationServerSender.IsSpecified())
        {
            TorbeRo.Backup.Engine.EngineSettings.Instance.NotificationSettings.EmailFrom = notificationServerSender.GetValue();
            WriteFormatted(StringTable.rb(), notificationServerSender.GetValue());
        }

        if (notificationServerUseSSL.IsSpecified() && notificationServerUseSSL.IsBooleanValue(true))
        {
            TorbeRo.Backup.Engine.EngineSettings.Instance.NotificationSettings.UseSSL = notificationServerUseSSL.GetBoolValue();
            WriteFormatted(StringTable.rC(), TorbeRo.Backup.Engine.EngineSettings.Instance.NotificationSettings.UseSSL);
        }

        if (notificationServerRequiresAuthentication.IsSpecified() && notificationServerRequiresAuthentication.IsBooleanValue(true))
        {
            TorbeRo.Backup.Engine.EngineSettings.Instance.NotificationSettings.SMTPRequiresAuthentication = notificationServerRequiresAuthentication.GetBoolValue();
            WriteFormatted(StringTable.rc(), TorbeRo.Backup.Engine.EngineSettings.Instance.NotificationSettings.SMTPRequiresAuthentication);
        }

        if (notificationServerUser.IsSpecified())
        {
            TorbeRo.Backup.Engine.EngineSettings.Instance.NotificationSettings.SMTPUser = notificationServerUser.GetValue();
            WriteFormatted(StringTable.rD(), TorbeRo.Backup.Engine.EngineSettings.Instance.NotificationSettings.SMTPUser);
        }

        if (notificationServerPassword.IsSpecified())
        {
            TorbeRo.Backup.Engine.EngineSettings.Instance.NotificationSettings.SMTPPassword = notificationServerPassword.GetValue();
            // The SMTP password is stored, but the confirmation does not echo it.
            WriteMessage(StringTable.rd());
        }

        // Single save for this path. Unlike the save in OnExecute, an exception here is not
        // caught.
        TorbeRo.Backup.Engine.EngineSettings.Save(false);
    }

    private bool IsValidEmail(string emailAddress)
    {
        // A new Regex is built from the StringTable.rE() pattern on each call. IsMatch succeeds if
        // the pattern matches anywhere in the address, unless the pattern itself is anchored.
        System.Text.RegularExpressions.Regex oRegEx = new System.Text.RegularExpressions.Regex(StringTable.rE());
        return oRegEx.IsMatch(emailAddress);
    }
}
