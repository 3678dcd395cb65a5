using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Xml;

namespace HelperLib
{
	/// <summary>
	/// Both ends of a subsystem channel, a named pipe ChannelName on ServerName. A request
	/// travels as one XML element; the reply, when one is asked for, comes back the same way.
	/// With createServer, Initialize starts a background listener that hands each request to the
	/// dispatcher it was given.
	/// </summary>
	public abstract class BaseSubsystemClient : ISubsystem, IDisposable
	{
		private const int ConnectTimeout = 2000;

		private readonly bool CreateServer;
		private IDispatcherActions DispatcherActions;
		private Thread Listener;
		private NamedPipeServerStream ServerPipe;
		private readonly object ServerLock = new object();
		private volatile bool Disposed;

		protected BaseSubsystemClient(bool createServer)
		{
			CreateServer = createServer;
		}

		protected abstract string ServerName { get; }

		protected abstract string ChannelName { get; }

		public abstract RequestHandlingType CanHandleRequest(SubsystemMessage request);

		public abstract RequestHandlingType CanHandleRequest(uint senderProcessId, uint senderSessionId);

		public virtual bool Initialize(IDispatcherActions dispatcherActions, SubsystemInitStage stage)
		{
			DispatcherActions = dispatcherActions;

			// The server listens once every subsystem has reached its last stage.
			if (CreateServer && stage == SubsystemInitStage.Normal && Listener == null)
			{
				Listener = new Thread(Listen) { IsBackground = true, Name = ChannelName };
				Listener.Start();
			}

			return true;
		}

		/// <summary>
		/// Sends the request to the server and reads its reply when one is asked for. False when
		/// no server answers, or when the server's handlers did not handle it.
		/// </summary>
		public bool Execute(SubsystemMessage request)
		{
			Process current = Process.GetCurrentProcess();
			request.SenderProcessId = (uint)current.Id;
			request.SenderSessionId = (uint)current.SessionId;

			XmlDocument document = new XmlDocument();
			XmlElement element = document.CreateElement("Request");
			element.SetAttribute("Code", ((int)request.Code).ToString());
			element.SetAttribute("SubCode", request.SubCode.ToString());
			element.SetAttribute("ReplyType", ((int)request.ReplyType).ToString());
			element.SetAttribute("SenderProcessId", request.SenderProcessId.ToString());
			element.SetAttribute("SenderSessionId", request.SenderSessionId.ToString());
			if (request.RequestBody != null)
			{
				foreach (XmlNode node in request.RequestBody)
				{
					element.AppendChild(document.ImportNode(node, true));
				}
			}

			try
			{
				using (NamedPipeClientStream pipe = new NamedPipeClientStream(ServerName, ChannelName, PipeDirection.InOut))
				{
					pipe.Connect(ConnectTimeout);
					BinaryWriter writer = new BinaryWriter(pipe);
					writer.Write(element.OuterXml);
					writer.Flush();

					if (request.ReplyType == RequestReplyType.NoReply)
					{
						return true;
					}

					document.LoadXml(new BinaryReader(pipe).ReadString());
					request.ReplyCode = uint.Parse(document.DocumentElement.GetAttribute("Code"));
					request.ReplyValue = document.DocumentElement.InnerText;
					return bool.Parse(document.DocumentElement.GetAttribute("Result"));
				}
			}
			catch (Exception e)
			{
				Diagnostics.TraceError("Failed to send a request on {0}: {1}", ChannelName, e.Message);
				return false;
			}
		}

		private void Listen()
		{
			NamedPipeServerStream next = null;
			while (!Disposed)
			{
				try
				{
					using (NamedPipeServerStream pipe = next ?? NextServerPipe())
					{
						next = null;
						pipe.WaitForConnection();
						// The next instance listens before this one is let go: under Mono the instances
						// of a name share one socket, which closes with the last of them.
						next = NextServerPipe();
						Serve(pipe);
					}
				}
				catch (Exception e)
				{
					if (!Disposed)
					{
						Diagnostics.TraceError("Failed to serve a request on {0}: {1}", ChannelName, e);
					}
				}
			}
		}

		/// <summary>
		/// A new server instance, the one that Dispose closes. Throws once the client is disposed.
		/// </summary>
		private NamedPipeServerStream NextServerPipe()
		{
			lock (ServerLock)
			{
				if (Disposed)
				{
					throw new ObjectDisposedException(ChannelName);
				}

				ServerPipe = new NamedPipeServerStream(ChannelName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
				return ServerPipe;
			}
		}

		private void Serve(Stream pipe)
		{
			XmlDocument document = new XmlDocument();
			document.LoadXml(new BinaryReader(pipe).ReadString());
			XmlElement element = document.DocumentElement;

			SubsystemMessage request = new SubsystemMessage();
			request.Code = (RequestCodes)int.Parse(element.GetAttribute("Code"));
			request.SubCode = int.Parse(element.GetAttribute("SubCode"));
			request.ReplyType = (RequestReplyType)int.Parse(element.GetAttribute("ReplyType"));
			request.SenderProcessId = uint.Parse(element.GetAttribute("SenderProcessId"));
			request.SenderSessionId = uint.Parse(element.GetAttribute("SenderSessionId"));
			request.RequestBody = element.ChildNodes;

			bool result = DispatcherActions.DispatchRequest(request);

			if (request.ReplyType != RequestReplyType.NoReply)
			{
				XmlElement reply = new XmlDocument().CreateElement("Reply");
				reply.SetAttribute("Result", result.ToString());
				reply.SetAttribute("Code", request.ReplyCode.ToString());
				reply.InnerText = request.ReplyValue ?? string.Empty;
				BinaryWriter writer = new BinaryWriter(pipe);
				writer.Write(reply.OuterXml);
				writer.Flush();
			}
		}

		public void Dispose()
		{
			lock (ServerLock)
			{
				Disposed = true;
				if (ServerPipe != null)
				{
					ServerPipe.Dispose();
				}
			}

			if (Listener != null)
			{
				Listener.Join(ConnectTimeout);
			}
		}
	}
}
