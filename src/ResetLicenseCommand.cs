/*
 * Resets the local license, refusing with an error when the product is not licensed. It can first
 * print the current license details, then applies proxy settings and asks the license service to
 * reset. The outcome is reported as success or as an error that includes the support address.
 */
using System;
using TorbeRo.Backup.Engine;
using TorbeRo.Backup.CommandLine.Properties;
using App.Resources;

public class ResetLicenseCommand : LicenseInfoCommand
{
    public new CommandOption CreateCommandWord()
    {
        CommandOption option = new CommandOption(StringTable.ResetCommandName(), StringTable.ResetCommandDescription());
        return option;
    }

    protected override string GetCommandName()
    {
            return StringTable.ResetCommandUsage() + Environment.NewLine;
    }

    protected override void InitializeCommand()
    {
        GetOutputWriter().SetRequiredList(false);
        base.InitializeCommand();
    }

    protected override bool AllowsEmptyArgs()
    {
            return true;
    }

    protected override void OnExecute()
    {
        if (!LicenseService<LicenseProduct>.IsLicensed())
        {
            MessageLog.WriteError(StringTable.ResetRequiresLicense(), new string[0]);
            FlushOutput();
            return;
        }

        // AddDefaultOptions resolves to the inherited LicenseInfoCommand method, so the current
        // license details are shown before resetting.
        if (!IsCommandSelected())
            AddDefaultOptions();

        WriteMessage(Resources.strResettingLicense);

        // The stored proxy settings are applied before Reset runs, so any connection it makes uses
        // them.
        EngineSettings.Instance.Proxer.ApplyProxy();

        ResetResult status = LicenseService<LicenseProduct>.Reset();

        // Stopped also counts as success. Any other result writes the error, with the support
        // address, to both the output and the error log before flushing.
        switch (status)
        {
            case ResetResult.Success:
            case ResetResult.Stopped:
                WriteMessage(Resources.strLicenseSuccesfullyResetted);
                break;
            default:
                WriteFormatted(StringTable.LicenseResetError(), new object[] { EngineSettings.SupportEmail });
                MessageLog.WriteError(StringTable.LicenseResetError(), new string[] { EngineSettings.SupportEmail });
                FlushOutput();
                break;
        }
    }
}
