using System;
using System.Collections.Generic;
using System.Text;
using SylaRio.InterProcessComm;

namespace SylaRio.NamedPipes
{
    /// <summary>
    /// Base of the client and server ends of a named pipe: every read returns one whole message.
    /// </summary>
    public abstract class APipeConnection : IInterProcessConnection, IDisposable
    {
        public PipeHandle Handle;
        public string Name;
        protected int maxReadBytes;
        private bool disposed = false;

        public abstract void Connect();
        public abstract void Close();

        public void WriteBytes(byte[] bytes)
        {
            CheckIfDisposed();
            NamedPipeWrapper.WriteBytes(Handle, bytes);
        }

        /// <summary>
        /// Writes each array as a message of its own.
        /// </summary>
        public void WriteBytes(List<byte[]> messages)
        {
            foreach (byte[] bytes in messages)
            {
                WriteBytes(bytes);
            }
        }

        public byte[] ReadBytes()
        {
            CheckIfDisposed();
            return NamedPipeWrapper.ReadBytes(Handle, maxReadBytes);
        }

        /// <summary>
        /// Reads one message as UTF-8 text.
        /// </summary>
        public string Read()
        {
            return Encoding.UTF8.GetString(ReadBytes());
        }

        protected void CheckIfDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected void Dispose(bool disposing)
        {
            if (!disposed)
            {
                NamedPipeWrapper.Close(Handle);
                disposed = true;
            }
        }
    }
}
