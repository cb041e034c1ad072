/*
 * Server end of a named pipe: each of its methods first checks that the object is not disposed,
 * then delegates to NamedPipeWrapper with the held handle.
 */
using System;
using System.IO;
using SylaRio.InterProcessComm;


namespace SylaRio.NamedPipes {
	[Serializable]
	public sealed class ServerPipeConnection : APipeConnection {

		public void Disconnect() {
			CheckIfDisposed();
			NamedPipeWrapper.Disconnect(Handle);
		}

		public override void Close() {
			CheckIfDisposed();
			NamedPipeWrapper.Close(Handle);
		}

		public override void Connect() {
			CheckIfDisposed();
			NamedPipeWrapper.Connect(Handle);
		}

        /// <summary>
        /// Wraps an existing pipe handle.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="handle"></param>
        /// <param name="handleState"></param>
		public ServerPipeConnection(string name, long handle, int handleState) {
			Handle = new PipeHandle();
			Handle.Handle = new IntPtr(handle);
			Handle.State = (InterProcessConnectionState) handleState;
			// Only this constructor adds the local pipe prefix: for name "x" the stored Name is
			// \\.\pipe\x, while the other constructors store the given name as is.
			Name = @"\\.\pipe\" + name;
		}

		public ServerPipeConnection(string name, uint outBuffer, uint inBuffer, int maxReadBytes) {
			Name = name;
            // Creates the pipe with security turned on, the same as passing true to the next
            // constructor.
            Handle = NamedPipeWrapper.Create(name, outBuffer, inBuffer, true);
			this.maxReadBytes = maxReadBytes;
		}

      public ServerPipeConnection(string name, uint outBuffer, uint inBuffer, int maxReadBytes, bool secure) {
            Name = name;
            Handle = NamedPipeWrapper.Create(name, outBuffer, inBuffer, secure);
            this.maxReadBytes = maxReadBytes;
        }

        ~ServerPipeConnection() {
			Dispose(false);
		}
	}
}
