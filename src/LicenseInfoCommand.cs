/*
 * Reports license status on the command line. The cloud edition checks the license against the
 * service using the stored credentials and records the user and license id in LicenseInfo. Other
 * editions report local license state. When XML or JSON is requested, the recorded fields are
 * serialized to standard output.
 */
using System;
using TorbeRo.Backup.Engine;
using TorbeRo.Backup.CommandLine.Output;
using TorbeRo.Backup.CommandLine.Properties;
using TorbeRo.Client.SG.MBS;
using TorbeRo.Base.CommandLine;
using App.Resources;

public class LicenseInfoCommand : CommandBase
{
    /// <summary>
    /// The description gets a trailing newline so the next help entry starts on its own line.
    /// </summary>
    public CommandOption CreateCommandWord()
    {
        CommandOption option = new CommandOption(StringTable.LicenseCommandName(), StringTable.LicenseCommandDescription() + Environment.NewLine);
        return option;
    }

    /// <summary>
    /// Returning true lets the command run with no arguments at all.
    /// </summary>
    protected override bool AllowsEmptyArgs()
    {
            return true;
    }

    /// <summary>
    /// Only the cloud edition registers the cloud option and marks the option list as not required.
    /// The call through base reaches the base class AddDefaultOptions, not the hiding method below.
    /// </summary>
    protected override void InitializeCommand()
    {
        if (EditionInfo.IsMbsCloud())
        {
            CommandOption option = new CommandOption(StringTable.CloudOptionName(), StringTable.CloudOptionDescription());
            base.GetOutputWriter().Add(option);
            base.AddDefaultOptions();
            base.GetOutputWriter().SetRequiredList(false);
        }
        base.InitializeCommand();
    }

    protected override string GetCommandName()
    {
            return StringTable.LicenseCommandUsage() + Environment.NewLine;
    }

    protected override void OnExecute()
    {
        AddDefaultOptions();
    }

    /// <summary>
    /// Hides rather than overrides the base method, so it is reached only through calls made on
    /// this class or its subclasses. The cloud branch returns early and never falls through to the
    /// local checks. The local checks report the first match among licensed, restore-only and
    /// freeware. Otherwise they report an expired or locked trial, or else not licensed.
    /// </summary>
    protected new void AddDefaultOptions()
    {
        if (EditionInfo.IsMbsCloud())
        {
            try
            {
                string user = EngineSettings.Instance.MBSUser;
                string password = EngineSettings.Instance.MBSPassword;

                LicenseInfo.User = user;

                CheckLicenseResponse mbsResult = LicenseApi.CheckLicense(user, password);

                WriteMessage(StringTable.ContactingMbsCloud() + user);
                WriteMessage(StringTable.CurrentNumberOfActiveLicenses() + mbsResult.LicenseId);
                LicenseInfo.Id = mbsResult.LicenseId;
                // Structured output is built only on this success path; the catch below never
                // reaches it.
                GetCommandOption();
            }
            catch (Exception ex)
            {
                // The log receives the full exception, while the user's error output gets only its
                // message; the output is then flushed.
                Log.ErrorFormat(StringTable.LicenseCheckError(), ex);
                MessageLog.WriteError(String.Format(StringTable.LicenseCheckError(), ex.Message), new string[0]);
                FlushOutput();
            }

            return;
        }

        if (LicenseService<LicenseProduct>.IsLicensed())
        {
            WriteFormatted(Resources.strLicensedTo, new object[] { LicenseData.Instance.UserEmail });
            WriteFormatted(Resources.strLicenseKey, new object[] { LicenseData.Instance.ActivateKey });

            DateTime? dt = LicenseService<LicenseProduct>.MaintenanceExpiryDate();
            // The expiry date and resale notice are printed only when a maintenance expiry date
            // exists.
            if (dt != null)
            {
                WriteFormatted(Resources.strLicenseExpiresOn, new object[] { LicenseService<LicenseProduct>.MaintenanceExpiryDate().Value.ToLongDateString() });
                WriteMessage(Resources.strLicenseNotForResell);
            }

        }
        else if (LicenseApi.IsRestoreOnly())
        {
            WriteMessage(Resources.strRestoreOnlyMode);
        }
        else if (LicenseService<LicenseProduct>.IsFreeware())
        {
            WriteMessage(Resources.strFreewareMode);
        }
        else
        {
            switch (((LicenseDetails)LicenseService<LicenseProduct>.Instance()).LicenseCheckResult())
            {
                case TrialState.Expired:
                case TrialState.Locked:
                    WriteFormatted(Resources.strTrialVersionExpiresOn, new object[] { LicenseService<LicenseProduct>.MaintenanceExpiryDate().Value.ToLongDateString() });
                    break;
                default:
                    WriteMessage(Resources.strNotLicensed);
                    break;
            }

        }
    }

    /// <summary>
    /// Generating xml or json output if it's needed
    /// </summary>
    public new void GetCommandOption()
    {
        // Copies the result, errors and warnings into LicenseInfo and serializes it in the chosen
        // format to standard output. It then clears LicenseInfo so its values do not carry over
        // into a later write.
        if (CommandContext.IsStructuredOutput)
        {
            LicenseInfo.Result = GetResultMessage();
            LicenseInfo.Errors = ((OutputObjectBase)CommandContext.ErrorOutput).Errors;
            LicenseInfo.Warnings = ((OutputObjectBase)CommandContext.ErrorOutput).Warnings;

            CommandContext.OutputText = OutputFormatter<LicenseInfo>.GetString(LicenseInfo, CommandContext.IsJsonFormat);
            CommandOutput.ToOutputContentType(CommandContext.IsJsonFormat, OutputType.StdOut);
            CommandOutput.ToOutput(CommandContext.OutputText, CommandContext.IsJsonFormat, OutputType.StdOut);
            LicenseInfo.Clear();
        }
    }

    public LicenseInfo LicenseInfo = new LicenseInfo();
}
