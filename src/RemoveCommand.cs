/*
 * Stores a trial activation code, given through a hidden option, in LicenseData and saves it. Both
 * the command word and the option are hidden, and no master password option is used.
 */
using App.Resources;
using TorbeRo.Backup.Engine;

public class RemoveCommand : CommandBase
{
    private CommandOption AddAction;

    public CommandOption CreateCommandWord() {
        // This local shadows the field, which is assigned only in InitializeCommand.
        var AddAction = new CommandOption(Localization.StringTable.mb(), Localization.StringTable.mC());
        AddAction.SetVisible(false);
        return AddAction;
    }

    protected override void InitializeCommand() {
        AddAction = new CommandOption(Localization.StringTable.Mo(), Localization.StringTable.mB());

        AddAction.SetVisible(false);
        base.GetOutputWriter().Add(AddAction);
        base.InitializeCommand();
    }

    protected override void OnExecute() {
        if (AddAction.IsSpecified()) {
            LicenseData.Instance.TrialActivationCode = AddAction.GetValue();
        }

        // LicenseData is saved even when the option is absent.
        LicenseData.Instance.Save();
    }

    protected override bool UsesMasterPasswordOption() {
        return false;
    }
}
