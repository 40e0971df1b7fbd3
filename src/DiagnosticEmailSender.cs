/*
 * Builds and sends a support mail in one pass. ParseArguments declares the help, email and message
 * options and parses them, then picks the address support answers to. It packs the in-memory log
 * events and the settings into a temporary zip, attaches the zip and sends the mail. The zip gets
 * a fresh name on every run and is removed in the finally block, whether sending succeeds or
 * throws.
 */
using System;
using System.IO;
using TorbeRo.Backup.Engine;
using TorbeRo.Base;

/// <summary>
/// Sends support the status archive (settings and logs) by e-mail, with an address to answer to
/// and a note on the problem.
/// </summary>
public class DiagnosticEmailSender : CommandBase
{
    public CommandOption CreateCommandWord()
    {
        CommandWord = new CommandOption("sendDiagnostic", "Mail the settings and logs to support.");
        return CommandWord;
    }

    /// <summary>
    /// The new modifier hides the base ParseArguments, so a call made through a CommandBase
    /// reference reaches the base version instead. The options are added before the base call so
    /// that the parse can recognise them.
    /// </summary>
    public new void ParseArguments(string[] args)
    {
        GetOutputWriter().SetDescription("Sends the settings and logs to support by e-mail.");
        AddHelpOption("Prints this help.");
        var email = new CommandOption("email", "The address support answers to; default: the notification address.");
        GetOutputWriter().Add(email);
        var message = new CommandOption("message", "What the problem is.");
        GetOutputWriter().Add(message);

        if (!base.ParseArguments(args))
        {
            FlushOutput();
            return;
        }

        if (HandleEmptyArguments(args, false))
        {
            return;
        }

        // Without -email the notification address from the engine settings is used, and the check
        // below runs on whichever value was chosen.
        string replyTo = email.IsSpecified() ? email.GetValue() : EngineSettings.Instance.NotificationSettings.Email;
        if (!LicenseService<LicenseProduct>.A(replyTo))
        {
            MessageLog.WriteError("An e-mail address to answer to is needed (-email): '{0}' is none.", replyTo);
            FlushOutput();
            return;
        }

        // A GUID in N format, 32 hex digits with no dashes, gives each run its own temp file name.
        string archive = Path.Combine(Path.GetTempPath(), "diagnostic-" + Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            IEmailSender sender = new EmailSender();
            // Runs before SaveToFile, so the events it saves already exist when the archive is
            // built.
            TordaFenLogger.SaveInMemoryEvents(LoggingLevel.Debug);
            sender.SaveToFile(archive, true);
            var mail = new IEmailSender.EmailMessage();
            mail.SetRecipient(EngineSettings.SupportEmail);
            mail.SetReplyTo(replyTo);
            mail.SetSubject("Diagnostic information from " + Environment.MachineName);
            mail.Body = message.GetValue();
            mail.Attachments.Add(archive);
            sender.Send(mail);
            WriteFormatted("The settings and logs are sent to {0} (mail folder {1}).", EngineSettings.SupportEmail, EmailSender.PickupFolder);
        }
        finally
        {
            // File.Delete does not throw for a missing file, so this also passes quietly when
            // SaveToFile failed before the archive was created.
            File.Delete(archive);
        }
    }
}
