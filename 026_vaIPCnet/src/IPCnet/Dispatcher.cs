/*
 * Routes serialized IPC messages to static handler methods registered by class and method name.
 * AddInvokeHandler finds the handler by reflection and stores it, with a typed wrapper, in a
 * shared table guarded by a reader-writer lock. Dispatch reads the envelope, looks up the pair and
 * lets the wrapper deserialize the full message, invoke the method and serialize its Reply.
 * Handlers must be registered before matching messages arrive, and any exception becomes a
 * serialized Reply holding the error text. The DEBUG define keeps the Debug.Assert calls compiled
 * in.
 */
#define DEBUG

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace vaIPCnet
{
    public static class Dispatcher
    {
		public static string Dispatch(string server, string service, string msg, bool async)
		{
			Message message = null;
			try
			{
				string resultMsg = ProcessMessage(msg, out message);

				// For async calls the handler still runs here, synchronously, but its reply is
				// dropped and null is returned.
				if( async )
					return null;

				return resultMsg;
			}
			catch (Exception ex)
			{
				// When the envelope parsed, the error reply is built from it through MakeReply; a
				// failure before that, such as unparsable JSON, gets a bare Reply.
				Reply error_reply = (message != null) ? message.MakeReply<Reply>() : new Reply();
				error_reply.error_message = ex.Message;

				return JSON.Serialize(error_reply);
			}
		}

		private static string ProcessMessage(string ipc_msg, out Message msg)
		{
			// This first pass reads only the base Message fields, to learn the message kind before
			// deserializing the full invoke message.
			msg = JSON.Deserialize<Message>(ipc_msg);
			if( msg == null )
				throw new ServerException("Corrupted message!");

			if( msg.message == "invoke" )
			{
				InvokeMessage imsg = JSON.Deserialize<InvokeMessage>(ipc_msg);
				if( imsg == null )
					throw new ServerException("Corrupted invoke message!");

				_rwLock.EnterReadLock();
				try
				{
					Tuple<Func<string, MethodInfo, string>, MethodInfo> data = null;
					if( _handledMessages.TryGetValue(Tuple.Create(imsg._class, imsg.method), out data) )
					{
						// The read lock is released before the handler runs, so a long handler
						// does not block registrations; the finally block then sees no lock held
						// and skips a second exit.
						_rwLock.ExitReadLock();

						Func<string, MethodInfo, string> handler = data.Item1;
						MethodInfo methodInfo = data.Item2;
						return handler(ipc_msg, methodInfo);
					}
					else
					{
						Debug.Assert(false, "Unsupported invoke message: " + imsg._class + " : " + imsg.method);
						throw new ServerException("Unsupported invoke message: " + imsg._class + " : " + imsg.method);
					}
				}
				finally
				{
					if( _rwLock.IsReadLockHeld )
						_rwLock.ExitReadLock();
				}
			}

			Debug.Assert(false, "Unsupported message: " + msg.message);
			throw new ServerException("Unsupported message: " + msg.message);
		}

		public static void AddInvokeHandler<MSG, DESTINATION>(string _class, string method) where MSG: InvokeMessage
		{
			MethodInfo methodInfo = null;
			// Only public methods are searched, and the first static one whose single parameter is
			// exactly MSG wins. If none matches, null is stored, and the failure surfaces as a
			// ServerException when the message arrives.
			MethodInfo[] methods = typeof(DESTINATION).GetMethods();
			for( int i = 0; i < methods.Length; ++i )
			{
				var method_info = methods[ i ];
				if( method_info.IsStatic )
				{
					var parameters = method_info.GetParameters();
					if( parameters.Length == 1 )
					{
						if( parameters[ 0 ].ParameterType == typeof(MSG) )
						{
							methodInfo = method_info;
							break;
						}
					}
				}
			}

			if (methodInfo != null && !methodInfo.IsStatic)
				methodInfo = null;

			_rwLock.EnterWriteLock();
			try
			{
				var invoke_data = Tuple.Create(new Func<string, MethodInfo, string>(CallPredefinedHandler<MSG>), methodInfo);
				// The indexer replaces any earlier registration for the same class and method
				// pair.
				_handledMessages[Tuple.Create(_class, method)] = invoke_data;
			}
			finally
			{
				_rwLock.ExitWriteLock();
			}
		}

		static string CallPredefinedHandler<T>(string msg, MethodInfo mi) where T: InvokeMessage
		{
			Debug.Assert(mi != null);
			if (mi != null)
			{
				var invoke_msg = JSON.Deserialize<T>(msg);
				Reply result;
				try
				{
					result = (Reply)mi.Invoke(null, new object[] { invoke_msg });
				}
				catch (TargetInvocationException ex)
				{
					// Rethrows the handler's own exception, so Dispatch reports its message rather
					// than that of the reflection wrapper.
					if (ex.InnerException != null)
						throw ex.InnerException;
					throw;
				}
				// A handler that returns null still yields a reply, built from the request.
				if (result == null)
					result = invoke_msg.MakeReply<Reply>();
				return JSON.Serialize(result);
			}
			else
				throw new ServerException("Cannot find " + typeof(T).Name + " handler!");
		}

		private static readonly Dictionary<Tuple<string, string>, Tuple<Func<string, MethodInfo, string>, MethodInfo>> _handledMessages
			= new Dictionary<Tuple<string, string>, Tuple<Func<string, MethodInfo, string>, MethodInfo>>();

		private static readonly ReaderWriterLockSlim _rwLock = new ReaderWriterLockSlim();
	}
}
