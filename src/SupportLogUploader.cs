/*
 * Follows the same flow as the diagnostic mail, but hands the archive to SupportUpload.Upload
 * together with the support-case option value and prints what Upload returns as the uploaded name.
 * The temporary zip is deleted in every case.
 */
using System;
using System.IO;
using TorbeRo.Base;

/// <summary>
/// Uploads the status archive (settings and logs) to support's upload service, named for a
/// support case.
/// </summary>
public class SupportLogUploader : CommandBase
{
    public CommandOption CreateCommandWord()
    {
        CommandWord = new CommandOption("uploadLogs", "Upload the settings and logs to support.");
        return CommandWord;
    }

    public new void ParseArguments(string[] args)
    {
        GetOutputWriter().SetDescription("Uploads the settings and logs to support.");
        AddHelpOption("Prints this help.");
        var ticket = new CommandOption("ticket", "The support case the logs belong to.", "number");
        GetOutputWriter().Add(ticket);

        if (!base.ParseArguments(args))
        {
            FlushOutput();
            return;
        }

        if (HandleEmptyArguments(args, false))
        {
            return;
        }

        string archive = Path.Combine(Path.GetTempPath(), "logs-" + Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            TordaFenLogger.SaveInMemoryEvents(LoggingLevel.Debug);
            ((IEmailSender)new EmailSender()).SaveToFile(archive, true);
            WriteFormatted("The settings and logs are uploaded as {0}.", SupportUpload.Upload(archive, ticket.GetValue()));
        }
        finally
        {
            File.Delete(archive);
        }
    }
}
