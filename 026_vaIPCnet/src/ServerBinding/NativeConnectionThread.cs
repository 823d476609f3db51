/*
 * Holds a native buffer pointer for a server connection thread and clears it on disposal, inside
 * an msclr.MsclrThreadHandle scope.
 */
using System;

namespace vaIPCnet
{
	internal unsafe partial class NativeConnectionThread : Server.IIpcServerConnectionThread, IDisposable
	{
		protected std.NativeBuffer* nativeBuffer;

		public NativeConnectionThread(std.NativeBuffer* buffer)
		{
			nativeBuffer = buffer;
		}

		private void DeleteConnectionHandler()
		{
			using (new msclr.MsclrThreadHandle(this))
			{
				nativeBuffer = null;
			}
		}

		protected virtual void DisposeCore(bool disposing)
		{
			// Only explicit disposal clears the pointer; a call with false does nothing.
			if (disposing)
				DeleteConnectionHandler();
		}

		public void Dispose()
		{
			DisposeCore(true);
			GC.SuppressFinalize(this);
		}
	}
}
