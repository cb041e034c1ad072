using System;
using System.Text;
using SylaRio.NamedPipes;

namespace EVDEZA.Connection
{
    public class D4Connection : ClientPipeConnection
    {
        /// <summary>
        /// Instanciation de la connexion NamedPipe côté client.
        /// </summary>
        public D4Connection(string pipeName)
            : base(pipeName, ".")
        {
        }

        public D4Connection(string pipeName, string serverName)
            : base(pipeName, serverName)
        {
        }

        /// <summary>
        /// The read order must match the server's write order: status, headers, content type, then
        /// content. Any failure is swallowed. The token then gets 404, even when the status was
        /// already read, and the fields after the failure point stay empty. A null token is ignored.
        /// </summary>
        public void SendMessage(ref RestToken messageToken)
        {
            if(messageToken != null)
            {
                int responseStatusCode = 404;
                string responseXmlHeaders = string.Empty;
                string responseContentType = string.Empty;
                byte[] responseContent = null;
                try
                {
                    string xmlMessage = messageToken.ConvertToXmlMessage(Encoding.UTF8);
                    WriteBytes(Encoding.UTF8.GetBytes(xmlMessage));
                    // A single space marks the end of the request for the server.
                    WriteBytes(Encoding.UTF8.GetBytes(" ")); // end flag
                    // The status travels as four bytes in this machine's byte order.
                    responseStatusCode = BitConverter.ToInt32(ReadBytes(), 0);
                    responseXmlHeaders = Read();
                    responseContentType = Read();
                    responseContent = ReadBytes();
                }
                catch (Exception)
                {
                    responseStatusCode = 404;
                }
                messageToken.ResponseStatusCode = responseStatusCode;
                messageToken.ResponseContentType = responseContentType;
                messageToken.SetResponseHeaderXml(responseXmlHeaders);
                messageToken.SetResponseContent(responseContent);
            }
        }
    }
}
