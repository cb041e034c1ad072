/*
 * A client connection opens the named pipe on a given server through NamedPipeWrapper. The server
 * defaults to ".", the local machine. Connect stores the handle, and TryConnect reports success
 * through its return value. Every operation first checks that the object is not disposed. The
 * finalizer releases resources with Dispose(false).
 */
using Microsoft.Win32.SafeHandles;
using System.IO.Pipes;

namespace SylaRio.NamedPipes
{
    public class ClientPipeConnection : APipeConnection
    {
        private string Server = ".";
        public ClientPipeConnection(string name)
        {
            Name = name;
            // Reads from this connection are effectively not capped in size.
            maxReadBytes = int.MaxValue;
        }
        public ClientPipeConnection(string name, string server)
        {
            Name = name;
            this.Server = server;
            maxReadBytes = int.MaxValue;
        }
        override public void Close()
        {
            CheckIfDisposed();
            NamedPipeWrapper.Close(this.Handle);
        }
        override public void Connect()
        {
            CheckIfDisposed();
            Handle = NamedPipeWrapper.ConnectToPipe(Name, Server);
        }
        public bool TryConnect()
        {
            CheckIfDisposed();
            return NamedPipeWrapper.TryConnectToPipe(Name, Server, out Handle);
        }
        ~ClientPipeConnection()
        {
            this.Dispose(false);
        }
    }
}
