namespace TorbeRo.Base
{
	/// <summary>
	/// Sends the program's e-mail and saves its status archive.
	/// </summary>
	public abstract class IEmailSender
	{
		public abstract void Send( EmailMessage message );

		/// <summary>
		/// Writes the status archive (settings and, when asked, the logs) to the file.
		/// </summary>
		public abstract void SaveToFile( string path, bool includeLogs );

		/// <summary>
		/// A message to send.
		/// </summary>
		public class EmailMessage
		{
			public bool IsHtml { get; private set; }

			public string Recipient { get; private set; }

			public string ReplyTo { get; private set; }

			public string Subject { get; private set; }

			public bool HighPriority { get; private set; }

			public string Body { get; set; }

			/// <summary>
			/// The files sent with the message.
			/// </summary>
			public System.Collections.Generic.List<string> Attachments { get; } = new System.Collections.Generic.List<string>();

			public void SetIsHtml( bool isHtml ) { IsHtml = isHtml; }

			public void SetRecipient( string recipient ) { Recipient = recipient; }

			public void SetReplyTo( string replyTo ) { ReplyTo = replyTo; }

			public void SetSubject( string subject ) { Subject = subject; }

			public void SetHighPriority( bool highPriority ) { HighPriority = highPriority; }
		}
	}
}
