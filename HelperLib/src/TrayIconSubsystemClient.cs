/*
 * Acts as a client for the tray icon subsystem channel of one session and sends it display-message
 * requests. The constructor names the channel from the session id and initializes the base client
 * without creating a server. Each message is wrapped in an XML body under a TrayIcon request code
 * and sent with no reply expected. The request filters accept only tray icon requests from senders
 * in the same session.
 */
using System.Xml;
using System.Security.Principal;
using System.Security.AccessControl;

#pragma warning disable 612, 618

namespace HelperLib
{
	public class TrayIconSubsystemClient : BaseSubsystemClient, ITrayIconActions
	{
		private int ServerSessionId;

		public TrayIconSubsystemClient(int serverSessionId) : base(createServer: false)
		{
			ServerSessionId = serverSessionId;

			// Only the pre-initialization stage runs here, with no argument passed.
			Initialize(null, SubsystemInitStage.Pre);
		}

		// Server Name and Channel Name
		protected override string ServerName
		{
			get
			{
				return ".";
			}
		}

		protected override string ChannelName
		{
			get
			{
				// The session id is appended to the channel name, so a client for session 2
				// connects to the channel ending in "_2".
				return string.Format("EMET_Agent_{0}", ServerSessionId);
			}
		}

		public override RequestHandlingType CanHandleRequest(SubsystemMessage request)
		{
			if (request.Code == RequestCodes.TrayIcon)
			{
				return RequestHandlingType.HandleOnce;
			}

			return RequestHandlingType.CannotHandle;
		}

		public override RequestHandlingType CanHandleRequest(uint senderProcessId, uint senderSessionId)
		{
			// A sender from another session is refused, which keeps one session's tray icon from
			// acting on another's requests.
			if (this.ServerSessionId != senderSessionId)
			{
				return RequestHandlingType.CannotHandle;
			}

			return RequestHandlingType.HandleAndPass;
		}

		public bool TrayIconDisplayMessage(string message)
		{
			// Message             
			SubsystemMessage request = new SubsystemMessage();
			request.Code = RequestCodes.TrayIcon;
			request.SubCode = 0;
			// No reply is awaited, so the returned bool comes from Execute alone.
			request.ReplyType = RequestReplyType.NoReply;

			// Body
			XmlDocument requestBodyDocument = new XmlDocument();

			XmlElement messageElement = requestBodyDocument.CreateElement("Message");
			messageElement.InnerText = message;
			requestBodyDocument.AppendChild(messageElement);

			request.RequestBody = requestBodyDocument.ChildNodes;

			return this.Execute(request);
		}

		void ITrayIconActions.TrayIconDisplayMessage(string message)
		{
			// The interface form discards the bool result of the public method.
			TrayIconDisplayMessage(message);
		}

		public static bool TrayIconDisplayMessageQuick(string message)
		{
			var process = System.Diagnostics.Process.GetCurrentProcess();

			// Builds a client for this process's own session and disposes it as soon as the single
			// message is sent.
			using (TrayIconSubsystemClient client = new TrayIconSubsystemClient(process.SessionId))
			{
				return client.TrayIconDisplayMessage(message);
			}
		}
	}
}
