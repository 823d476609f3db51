/*
 * Declares the callback interfaces that a server process and its connections implement. It also
 * provides a generic helper that creates the process callback and starts the server with it.
 */
using System;

namespace vaIPCnet
{
	public partial class Server
	{
		/// <summary>
		/// Returns the started server, or default (null for a class) after disposing it when
		/// startup throws. The exception itself is swallowed and not passed to the caller.
		/// </summary>
		public static SERVER RunServer<SERVER>(string serviceName, string[] args) where SERVER : Server.IIpcServerProcessCallback, IDisposable, new()
		{
			SERVER server = new SERVER();
			try
			{
				RunServer(serviceName, server, args);
				return server;
			}
			catch (Exception)
			{
				if (server != null)
					((IDisposable)server).Dispose();

				return default(SERVER);
			}
		}

		public interface IIpcServerConnectionCallback
		{
			void OnThreadStart(IIpcServerConnectionThread ct);
			void OnThreadEnd();
			void OnError(string msg);
			void OnRequest(byte[] data);
			void OnNotify(byte[] data);
			void OnCancelResponse();
		}

		public interface IIpcServerConnectionThread
		{
			void StopConnection();
			bool WriteToClient(byte[] data, bool finished);
			bool IsThreadLoopRunning();
		}

		public interface IIpcServerProcessCallback
		{
			void OnEndProcess();
			void OnError(string msg);
			IIpcServerConnectionCallback CreateCallbackInstance();
			void ReleaseConnection(IIpcServerConnectionCallback conn);
		}
	}
}
