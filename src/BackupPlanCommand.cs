using System;

public class BackupPlanCommand : CommandBase
{
    public CommandOption GetDefaultAccount()
    {
        AccountOption = new CommandOption("backupPlan", string.Empty);
        return AccountOption;
    }

    protected override void OnExecute()
    {
        throw new NotImplementedException();
    }
}
