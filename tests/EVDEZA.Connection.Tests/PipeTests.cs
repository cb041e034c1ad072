/*
 * Drives the named-pipe link between clients and an application server at two levels: D4Connection
 * sends whole RestTokens, while ClientPipeConnection and ServerPipeConnection move raw byte
 * messages. EchoApplicationServer is started on a pipe name before any client connects and answers
 * each request in ExecuteUrlRequest. It is shut down in a finally block, so a failed assertion
 * still frees the pipe. Each test takes a fresh pipe name, giving it a listener of its own.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using EVDEZA.Connection;
using ServerHandler;
using SylaRio.NamedPipes;
using Xunit;

namespace EVDEZA.Connection.Tests
{
    /// <summary>
    /// An application server as a plug-in writes it: it answers with what arrived, or a file.
    /// </summary>
    public class EchoApplicationServer : IApplicationServerRest
    {
        /// <summary>
        /// When set, ExecuteUrlRequest streams this file instead of the echo text; left null, the
        /// echo branch runs.
        /// </summary>
        public string FileToTransmit;

        public void InitRestApplication(string pipeName)
        {
            ServerUtil.StartServer(this, pipeName, 2);
        }

        public int ExecuteUrlRequest(ref RestToken restToken)
        {
            if (FileToTransmit != null)
            {
                // Maps the TransmitFile outcome to the return code: 0 when it reports success, 1
                // otherwise.
                return restToken.TransmitFile(FileToTransmit) ? 0 : 1;
            }
            // Echo branch: status 201, an X-Operation header and a body built from the parsed
            // operation. For example, operation=Schema1*MyTable&id=0&page=2 gives the body
            // "Schema1*MyTable 0 page 2".
            restToken.ResponseStatusCode = 201;
            restToken.SetResponseHeaders("X-Operation", restToken.OperationType);
            restToken.SetResponseContent(restToken.OperationType + "*" + restToken.OperationName + " " + string.Join(",", restToken.OperationParams) + " page " + restToken.OperationPageIndex);
            return 0;
        }

        public void Close()
        {
            ServerUtil.CloseServer();
        }
    }

    public class PipeTests
    {
        private static string NewPipeName()
        {
            return "evdeza" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        [Fact]
        public void SendMessage_IsAnsweredByTheApplicationServer()
        {
            string pipeName = NewPipeName();
            EchoApplicationServer server = new EchoApplicationServer();
            server.InitRestApplication(pipeName);
            try
            {
                // Three rounds, each with a new connection that is closed before the next, show
                // that the server keeps accepting clients after one leaves.
                for (int i = 0; i < 3; i++)
                {
                    RestToken token = new RestToken("http://localhost/App/ROH?operation=Schema1*MyTable&id=" + i + "&page=2", null);
                    D4Connection connection = new D4Connection(pipeName);
                    Assert.True(connection.TryConnect());
                    connection.SendMessage(ref token);
                    connection.Close();

                    Assert.Equal(201, token.ResponseStatusCode);
                    Assert.Equal("Schema1", token.GetResponseHeaders("X-Operation"));
                    // The echo server never sets a content type, so this is the default that
                    // reaches the client.
                    Assert.Equal("text/xml; charset=UTF-8", token.ResponseContentType);
                    Assert.Equal("Schema1*MyTable " + i + " page 2", Encoding.UTF8.GetString(token.ResponseContent));
                }
            }
            finally
            {
                server.Close();
            }
        }

        [Fact]
        public void TransmitFile_IsReadChunkByChunk()
        {
            string pipeName = NewPipeName();
            string file = Path.GetTempFileName();
            byte[] data = new byte[100000];
            // Seeded, so the 100000 bytes are the same on every run.
            new Random(1).NextBytes(data);
            File.WriteAllBytes(file, data);
            EchoApplicationServer server = new EchoApplicationServer { FileToTransmit = file };
            server.InitRestApplication(pipeName);
            try
            {
                ClientPipeConnection client = new ClientPipeConnection(pipeName);
                client.Connect();
                // Raw protocol: the request goes as two messages, the XML form of the token and
                // then a one-space message. The reply comes back as a four-byte status, the header
                // XML, the content type, then content chunks.
                client.WriteBytes(Encoding.UTF8.GetBytes(new RestToken("http://localhost/App/ROH?operation=Files*Big", null).ConvertToXmlMessage(Encoding.UTF8)));
                client.WriteBytes(Encoding.UTF8.GetBytes(" "));

                Assert.Equal(200, BitConverter.ToInt32(client.ReadBytes(), 0));
                Assert.Contains("Value=\"content\"", client.Read());
                Assert.Equal("text/xml; charset=UTF-8", client.Read());
                MemoryStream received = new MemoryStream();
                int chunks = 0;
                byte[] chunk;
                // A zero-length message ends the content, so the loop stops there.
                while ((chunk = client.ReadBytes()).Length > 0)
                {
                    received.Write(chunk, 0, chunk.Length);
                    chunks++;
                }
                client.Close();

                // The file arrives split into three messages, and joined they equal the original
                // bytes.
                Assert.Equal(3, chunks);
                Assert.Equal(data, received.ToArray());
            }
            finally
            {
                server.Close();
                File.Delete(file);
            }
        }

        [Fact]
        public void NoServer_TryConnectFails_AndConnectSaysTheServerIsNotAvailable()
        {
            // With no listener, TryConnect answers false, while Connect throws a
            // NamedPipeIOException that says the server is not available and carries
            // ERROR_FILE_NOT_FOUND.
            Assert.False(new D4Connection(NewPipeName()).TryConnect());
            NamedPipeIOException ex = Assert.Throws<NamedPipeIOException>(() => new ClientPipeConnection(NewPipeName()).Connect());
            Assert.False(ex.IsServerAvailable);
            Assert.Equal(NativeMethods.ERROR_FILE_NOT_FOUND, ex.ErrorCode);
        }

        [Fact]
        public void MessageLongerThanMaxReadBytes_IsRefused()
        {
            string pipeName = NewPipeName();
            // The last argument caps a message read: the 4-byte message below passes and the
            // 5-byte one is refused.
            ServerPipeConnection server = new ServerPipeConnection(pipeName, 512, 512, 4);
            // Connect waits for a client, so it runs on its own thread and is joined only after
            // the client has connected.
            Thread accept = new Thread(server.Connect);
            accept.Start();
            ClientPipeConnection client = new ClientPipeConnection(pipeName);
            client.Connect();
            accept.Join();

            client.WriteBytes(new byte[4]);
            client.WriteBytes(new byte[5]);

            Assert.Equal(4, server.ReadBytes().Length);
            Assert.Throws<NamedPipeIOException>(() => server.ReadBytes());
            client.Close();
            server.Close();
        }

        [Fact]
        public void StopAndCloseServer_EndTheListeners()
        {
            string pipeName = NewPipeName();
            new EchoApplicationServer().InitRestApplication(pipeName);
            // Stop, then Close; after both, a client finds nobody on the pipe.
            ServerUtil.StopServer();
            ServerUtil.CloseServer();

            Assert.False(new D4Connection(pipeName).TryConnect());
        }
    }
}
