using System;
using System.Net;
using System.Net.Mail;
using TorbeRo.Backup.Engine;

namespace TorbeRo.Base
{
	/// <summary>
	/// Sends e-mail through the mail server of the notification settings.
	/// </summary>
	public class EmailSender : IEmailSender
	{
		public override void Send( EmailMessage message )
		{
			EngineNotificationSettings settings = EngineSettings.Instance.NotificationSettings;
			if ( !settings.UseSMTPServer )
				throw new NotImplementedException();
			var from = string.IsNullOrEmpty( settings.EmailFrom ) ? message.Recipient : settings.EmailFrom;
			using ( var mail = new MailMessage( from, message.Recipient ) )
			using ( var client = new SmtpClient( settings.Server, settings.Port ) )
			{
				mail.Subject = message.Subject;
				mail.IsBodyHtml = message.IsHtml;
				mail.Priority = message.HighPriority ? MailPriority.High : MailPriority.Normal;
				if ( !string.IsNullOrEmpty( message.ReplyTo ) )
					mail.ReplyToList.Add( message.ReplyTo );
				client.EnableSsl = settings.UseSSL;
				if ( settings.SMTPRequiresAuthentication )
					client.Credentials = new NetworkCredential( settings.SMTPUser, settings.SMTPPassword );
				client.Send( mail );
			}
		}

		public override void SaveToFile( string path, bool includeLogs )
		{
			throw new NotImplementedException();
		}
	}
}
