using System;

public class DiagnosticEmailSender : CommandBase
{
    public CommandOption GetDefaultAccount()
    {
        AccountOption = new CommandOption("sendDiagnostic", string.Empty);
        return AccountOption;
    }

    public new void ParseArguments(string[] args)
    {
        throw new NotImplementedException();
    }
}
