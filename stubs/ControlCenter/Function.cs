// Stand-in for the ControlCenter program's functions (X3000_ControlCenterFunction); not part of this product.
// Mails go to the pickup folder Mail/ in the current directory in place of a mail server.
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Mail;

namespace X3000_ControlCenterFunction
{
	public static class ControlCenter
	{
		/// <summary>True when the update server at the appSetting UpdateUrl answers at all.</summary>
		public static bool HasInternetConnection()
		{
			try
			{
				WebRequest request = WebRequest.Create(ConfigurationManager.AppSettings["UpdateUrl"]);
				request.Method = "HEAD";
				request.Timeout = 10000;
				using (request.GetResponse())
					return true;
			}
			catch (WebException ex)
			{
				return ex.Response != null;
			}
		}
	}

	public static class X3000
	{
		/// <summary>The version in the installation's file version.txt; throws where there is none.</summary>
		public static string GetKassaVersion(string kassenverzeichnis)
		{
			return File.ReadAllText(Path.Combine(kassenverzeichnis, "version.txt")).Trim();
		}
	}

	public class EmailClient
	{
		private readonly string lizenzname;

		public EmailClient(string lizenzname)
		{
			this.lizenzname = lizenzname;
		}

		public string Subject { get; set; }

		public void Send(string to)
		{
			Send(to, null);
		}

		public void SendUpdateFailed(string to, string logFile)
		{
			Subject = "Update fehlgeschlagen: " + lizenzname;
			Send(to, logFile);
		}

		public void SendUpdateFailedFatal(string to, string logFile)
		{
			Subject = "Update mit fatalem Fehler abgebrochen: " + lizenzname;
			Send(to, logFile);
		}

		private void Send(string to, string logFile)
		{
			string pickup = Path.Combine(Directory.GetCurrentDirectory(), "Mail");
			Directory.CreateDirectory(pickup);
			using (MailMessage message = new MailMessage("update@localhost", to, Subject, "Lizenz: " + lizenzname))
			using (SmtpClient client = new SmtpClient { DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory, PickupDirectoryLocation = pickup })
			{
				if (logFile != null && File.Exists(logFile))
					message.Attachments.Add(new Attachment(logFile));
				client.Send(message);
			}
		}
	}
}
