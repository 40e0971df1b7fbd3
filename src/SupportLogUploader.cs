using System;

public class SupportLogUploader : CommandBase
{
    public CommandOption GetDefaultAccount()
    {
        AccountOption = new CommandOption("uploadLogs", string.Empty);
        return AccountOption;
    }

    public new void ParseArguments(string[] args)
    {
        throw new NotImplementedException();
    }
}
