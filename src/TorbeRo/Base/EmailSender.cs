using System.IO;
using System.IO.Compression;
using System.Net.Mail;
using TorbeRo.Backup.Engine;

namespace TorbeRo.Base
{
	/// <summary>
	/// Sends e-mail with System.Net.Mail into the pickup folder of the notification settings (the
	/// mail server named there is not reached from this machine), and saves the status archive.
	/// </summary>
	public class EmailSender : IEmailSender
	{
		/// <summary>
		/// The folder mail is delivered into.
		/// </summary>
		public static string PickupFolder
		{
			get
			{
				var folder = EngineSettings.Instance.NotificationSettings.PickupFolder;
				return string.IsNullOrEmpty( folder ) ? Path.Combine( EngineSettings.DefaultSettingsFolder, "Mail" ) : folder;
			}
		}

		public override void Send( EmailMessage message )
		{
			EngineNotificationSettings settings = EngineSettings.Instance.NotificationSettings;
			var from = string.IsNullOrEmpty( settings.EmailFrom ) ? message.Recipient : settings.EmailFrom;
			Directory.CreateDirectory( PickupFolder );
			using ( var mail = new MailMessage( from, message.Recipient ) )
			using ( var client = new SmtpClient { DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory, PickupDirectoryLocation = PickupFolder } )
			{
				mail.Subject = message.Subject;
				mail.Body = message.Body ?? string.Empty;
				mail.IsBodyHtml = message.IsHtml;
				mail.Priority = message.HighPriority ? MailPriority.High : MailPriority.Normal;
				if ( !string.IsNullOrEmpty( message.ReplyTo ) )
					mail.Headers.Add( "Reply-To", message.ReplyTo ); // Mono's SmtpClient writes no ReplyToList
				foreach ( var file in message.Attachments )
					mail.Attachments.Add( new Attachment( file ) );
				client.Send( mail );
			}
		}

		/// <summary>
		/// A zip file of the settings files and, when asked, the log files.
		/// </summary>
		public override void SaveToFile( string path, bool includeLogs )
		{
			using ( var archive = new ZipArchive( File.Create( path ), ZipArchiveMode.Create ) )
			{
				foreach ( var file in new SettingsLocator().GetSettingsFiles() )
					Add( archive, file.GetPath() );
				var logs = EngineSettings.Instance.LogFolder;
				if ( includeLogs && Directory.Exists( logs ) )
					foreach ( var file in Directory.GetFiles( logs ) )
						Add( archive, file );
			}
		}

		/// <summary>
		/// Adds the file under its path in the data folder, or under its name when it lies elsewhere.
		/// </summary>
		private static void Add( ZipArchive archive, string file )
		{
			var folder = EngineSettings.DefaultSettingsFolder + Path.DirectorySeparatorChar;
			var name = file.StartsWith( folder ) ? file.Substring( folder.Length ) : Path.GetFileName( file );
			using ( var source = new FileStream( file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite ) )
			using ( var target = archive.CreateEntry( name.Replace( Path.DirectorySeparatorChar, '/' ) ).Open() )
				source.CopyTo( target );
		}
	}
}
