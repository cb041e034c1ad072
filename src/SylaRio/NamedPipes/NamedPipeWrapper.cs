using System;
using System.Collections.Generic;
using System.IO.Pipes;
using SylaRio.InterProcessComm;

namespace SylaRio.NamedPipes
{
    /// <summary>
    /// Named pipes over System.IO.Pipes. A PipeHandle's Handle is the key of its stream here. Each
    /// message travels as its length (four bytes) followed by its bytes, so that one read returns
    /// one whole message.
    /// </summary>
    public static class NamedPipeWrapper
    {
        /// <summary>
        /// How long a client waits for a server pipe, in milliseconds.
        /// </summary>
        private const int ConnectTimeout = 1000;
        private static readonly Dictionary<IntPtr, PipeStream> pipes = new Dictionary<IntPtr, PipeStream>();
        private static int lastHandle = 0;

        private static PipeHandle Register(PipeStream pipe, InterProcessConnectionState state)
        {
            lock (pipes)
            {
                PipeHandle handle = new PipeHandle(++lastHandle, state);
                pipes.Add(handle.Handle, pipe);
                return handle;
            }
        }

        private static PipeStream GetPipe(PipeHandle handle)
        {
            PipeStream pipe = null;
            lock (pipes)
            {
                if (handle == null || !pipes.TryGetValue(handle.Handle, out pipe))
                {
                    throw new NamedPipeIOException("The pipe is not open.");
                }
            }
            return pipe;
        }

        /// <summary>
        /// Creates one server instance of the pipe; several instances may share a name.
        /// </summary>
        public static PipeHandle Create(string name, uint outBuffer, uint inBuffer, bool secure)
        {
            NamedPipeServerStream pipe = new NamedPipeServerStream(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.None, (int)inBuffer, (int)outBuffer);
            return Register(pipe, InterProcessConnectionState.Created);
        }

        /// <summary>
        /// Waits for a client to connect to the server pipe.
        /// </summary>
        public static void Connect(PipeHandle handle)
        {
            ((NamedPipeServerStream)GetPipe(handle)).WaitForConnection();
            handle.State = InterProcessConnectionState.ConnectedToClient;
        }

        public static void Disconnect(PipeHandle handle)
        {
            ((NamedPipeServerStream)GetPipe(handle)).Disconnect();
            handle.State = InterProcessConnectionState.Disconnected;
        }

        /// <summary>
        /// Releases the pipe; a handle that is not open is ignored.
        /// </summary>
        public static void Close(PipeHandle handle)
        {
            PipeStream pipe = null;
            lock (pipes)
            {
                if (handle != null && pipes.TryGetValue(handle.Handle, out pipe))
                {
                    pipes.Remove(handle.Handle);
                }
            }
            if (pipe != null)
            {
                pipe.Dispose();
                handle.State = InterProcessConnectionState.Closed;
            }
        }

        /// <summary>
        /// Throws NamedPipeIOException with ERROR_FILE_NOT_FOUND when no server pipe answers.
        /// </summary>
        public static PipeHandle ConnectToPipe(string name, string server)
        {
            NamedPipeClientStream pipe = new NamedPipeClientStream(server, name, PipeDirection.InOut);
            try
            {
                pipe.Connect(ConnectTimeout);
            }
            catch (TimeoutException)
            {
                pipe.Dispose();
                throw new NamedPipeIOException("No server pipe " + name + " on " + server + ".", NativeMethods.ERROR_FILE_NOT_FOUND);
            }
            return Register(pipe, InterProcessConnectionState.ConnectedToServer);
        }

        public static bool TryConnectToPipe(string name, string server, out PipeHandle handle)
        {
            handle = null;
            try
            {
                handle = ConnectToPipe(name, server);
            }
            catch (NamedPipeIOException)
            {
            }
            return handle != null;
        }

        public static void WriteBytes(PipeHandle handle, byte[] bytes)
        {
            PipeStream pipe = GetPipe(handle);
            byte[] message = new byte[4 + bytes.Length];
            BitConverter.GetBytes(bytes.Length).CopyTo(message, 0);
            bytes.CopyTo(message, 4);
            pipe.Write(message, 0, message.Length);
            pipe.Flush();
        }

        /// <summary>
        /// Reads one whole message; one longer than maxReadBytes is refused.
        /// </summary>
        public static byte[] ReadBytes(PipeHandle handle, int maxReadBytes)
        {
            PipeStream pipe = GetPipe(handle);
            int length = BitConverter.ToInt32(ReadExactly(pipe, 4), 0);
            if (length < 0 || length > maxReadBytes)
            {
                throw new NamedPipeIOException("The message is longer than " + maxReadBytes + " bytes.");
            }
            return ReadExactly(pipe, length);
        }

        private static byte[] ReadExactly(PipeStream pipe, int count)
        {
            byte[] bytes = new byte[count];
            int read = 0;
            while (read < count)
            {
                int received = pipe.Read(bytes, read, count - read);
                if (received == 0)
                {
                    throw new NamedPipeIOException("The pipe was closed.");
                }
                read += received;
            }
            return bytes;
        }
    }
}
