using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using EVDEZA.Connection;
using SylaRio.InterProcessComm;
using SylaRio.NamedPipes;

namespace PipeServer
{
    /// <summary>
    /// Serves the requests that arrive on a pool of named pipe listeners to an application server.
    /// </summary>
    public class PipeManager : IChannelManager
    {
        private const uint BufferSize = 4096;
        private IApplicationServerRest applicationServer;
        private string pipeName;
        private uint pipePoolSize;
        private List<ServerPipeConnection> listeners = new List<ServerPipeConnection>();
        private volatile bool listening = false;

        public PipeManager(IApplicationServerRest applicationServer, string pipeName, uint pipePoolSize)
        {
            this.applicationServer = applicationServer;
            this.pipeName = pipeName;
            this.pipePoolSize = pipePoolSize;
        }

        /// <summary>
        /// The pipes exist when this returns. The listener threads are foreground threads, so a
        /// process keeps serving after its Main returns, until Stop or Close.
        /// </summary>
        public void Initialize()
        {
            listening = true;
            for (uint i = 0; i < pipePoolSize; i++)
            {
                ServerPipeConnection listener = new ServerPipeConnection(pipeName, BufferSize, BufferSize, int.MaxValue);
                listeners.Add(listener);
                new Thread(Listen).Start(listener);
            }
        }

        private void Listen(object listenerObject)
        {
            ServerPipeConnection listener = (ServerPipeConnection)listenerObject;
            while (listening)
            {
                try
                {
                    listener.Connect();
                    if (listening)
                    {
                        Serve(listener);
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceError(ex.Message);
                }
                try
                {
                    listener.Disconnect();
                }
                catch (Exception)
                {
                    // The pipe was closed.
                    break;
                }
            }
        }

        /// <summary>
        /// Reads the request up to its end flag (a single space) and lets the token write the
        /// response through the connection.
        /// </summary>
        private void Serve(ServerPipeConnection connection)
        {
            StringBuilder xmlMessage = new StringBuilder();
            string message;
            while ((message = connection.Read()) != " ")
            {
                xmlMessage.Append(message);
            }
            RestToken restToken = new RestToken(xmlMessage.ToString(), false);
            restToken.SetServerConnection(connection);
            applicationServer.ExecuteUrlRequest(ref restToken);
            restToken.FlushResponse();
        }

        /// <summary>
        /// Ends the listening: each listener that waits for a client is released by a connection
        /// of its own.
        /// </summary>
        public void Stop()
        {
            if (listening)
            {
                listening = false;
                for (int i = 0; i < listeners.Count; i++)
                {
                    ClientPipeConnection release = new ClientPipeConnection(pipeName);
                    if (release.TryConnect())
                    {
                        release.Close();
                    }
                }
            }
        }

        public void Close()
        {
            Stop();
            foreach (ServerPipeConnection listener in listeners)
            {
                listener.Close();
            }
        }
    }
}
