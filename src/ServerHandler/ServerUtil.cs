/*
 * One shared pipe server manager is kept in a static field. StartServer builds it over the given
 * application server, pipe name and pool size, then initializes it. Stop and Close pass straight
 * to that manager and do nothing before a start.
 */
using System.IO.Pipes;
using SylaRio.InterProcessComm;
using EVDEZA.Connection;

namespace ServerHandler
{
    public class ServerUtil
    {
        static public SylaRio.InterProcessComm.IChannelManager PipeManager = null;
        public ServerUtil()
        {
        }
        static public void StartServer(IApplicationServerRest applicationServer, string pipeName, uint pipePoolSize)
        {

            // Calling this again replaces the stored reference without stopping the previous
            // manager.
            PipeManager = new PipeServer.PipeManager(applicationServer, pipeName, pipePoolSize);
            PipeManager.Initialize();
        }
        static public void StopServer()
        {
            if (PipeManager != null)
            {
                PipeManager.Stop();
            }
        }
        static public void CloseServer()
        {
            if (PipeManager != null)
            {
                PipeManager.Close();
            }
        }
    }
}
