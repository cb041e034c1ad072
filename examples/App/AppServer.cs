/*
 * Echo application server: one static instance, created when the type is initialized, is exposed
 * through Singleton. InitRestApplication hands it to ServerUtil with the pipe name, and Close
 * stops that server. Each request comes back as plain UTF-8 text naming the app domain, the
 * process id and the token's operation.
 */
using System;
using System.Diagnostics;
using EVDEZA.Connection;
using ServerHandler;

namespace App
{
    /// <summary>
    /// The plug-in's application server: D4Application finds it by its Singleton property. It
    /// answers each request with what arrived.
    /// </summary>
    public class AppServer : IApplicationServerRest
    {
        private static AppServer singleton = new AppServer();
        public static AppServer Singleton
        {
            get { return singleton; }
        }

        public void InitRestApplication(string pipeName)
        {
            ServerUtil.StartServer(this, pipeName, 2);
        }

        public int ExecuteUrlRequest(ref RestToken restToken)
        {
            restToken.ResponseContentType = "text/plain; charset=UTF-8";
            // Params are joined with commas, so a request without params ends in "params=". The
            // site test expects operation=Schema1*MyTable&id=7 to end in "type=Schema1
            // name=MyTable params=7".
            restToken.SetResponseContent("App in domain " + AppDomain.CurrentDomain.FriendlyName + " of process " + Process.GetCurrentProcess().Id + ": type=" + restToken.OperationType
                + " name=" + restToken.OperationName + " params=" + string.Join(",", restToken.OperationParams));
            return 0;
        }

        public void Close()
        {
            ServerUtil.CloseServer();
        }
    }
}
