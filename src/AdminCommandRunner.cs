using System;

public class AdminCommandRunner : CommandBase
{
    public CommandOption AddDefaultOptions()
    {
        AccountOption = new CommandOption("admin", string.Empty);
        return AccountOption;
    }

    protected override void OnExecute()
    {
        throw new NotImplementedException();
    }
}
