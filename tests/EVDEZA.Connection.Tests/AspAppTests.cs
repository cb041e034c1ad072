/*
 * Runs the site end to end. The test copies this assembly into a fresh bin folder as Zipped.exe
 * and starts run-site.sh on free ports, then polls until the site answers. It then checks a GET, a
 * form POST, a request without the App segment and a gzip response. Finally it stops the script
 * and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace EVDEZA.Connection.Tests
{
    /// <summary>
    /// A server that the test puts in the site's bin as an .exe, which is searched before App.dll: it
    /// answers "Zipped" compressed and hands every other request to App's server.
    /// </summary>
    public class ZippedApplicationServer : IApplicationServerRest
    {
        public static ZippedApplicationServer Singleton { get; } = new ZippedApplicationServer();

        public void InitRestApplication(string pipeName) { }

        public int ExecuteUrlRequest(ref RestToken restToken)
        {
            if (restToken.OperationName != "Zipped")
            {
                // Every operation other than Zipped goes to App's echo server, so the echo
                // assertions still hold with this server in bin.
                return App.AppServer.Singleton.ExecuteUrlRequest(ref restToken);
            }
            restToken.ResponseContentCompressed = true;
            restToken.SetResponseContent("hello zipped");
            return 0;
        }

        public void Close() { }
    }

    /// <summary>
    /// AspApp in Mono's ASP.NET: the site that examples/Site/run-site.sh starts (fastcgi-mono-server4
    /// behind nginx), with the App server in its bin folder.
    /// </summary>
    public class AspAppTests
    {
        /// <summary>
        /// Port 0 makes the OS choose a free loopback port, which is read and then released for the
        /// site to bind.
        /// </summary>
        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// A null body sends a GET, and any other body sends a form-encoded POST. GetResponse
        /// throws WebException when the site is not up yet, and the polling loop relies on that.
        /// </summary>
        private static string Send(string url, string body, out string contentType)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            if (body != null)
            {
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                request.GetRequestStream().Write(bytes, 0, bytes.Length);
            }
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                contentType = response.ContentType;
                return new StreamReader(response.GetResponseStream()).ReadToEnd();
            }
        }

        [Fact]
        public void Site_AnswersWithWhatTheApplicationServerAnswered()
        {
            // The repository root is taken as five folders above the test's base directory.
            string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));
            string site = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string url = "http://127.0.0.1:" + FreePort();
            ProcessStartInfo start = new ProcessStartInfo("bash", Path.Combine(root, "examples", "Site", "run-site.sh")) { UseShellExecute = false };
            start.EnvironmentVariables["SITE_PORT"] = new Uri(url).Port.ToString();
            start.EnvironmentVariables["SITE_FASTCGI_PORT"] = FreePort().ToString();
            start.EnvironmentVariables["SITE_DIR"] = site;
            // The folder is filled before the script starts, so the site finds Zipped.exe in its
            // bin from the first request.
            Directory.CreateDirectory(Path.Combine(site, "bin"));
            File.Copy(typeof(ZippedApplicationServer).Assembly.Location, Path.Combine(site, "bin", "Zipped.exe"));
            Process server = Process.Start(start);
            try
            {
                string contentType = null;
                string get = null;
                // Tries up to 120 times with a 500 ms pause after each failure, about a minute. If
                // the site never answers, get stays null and the next assertion fails.
                for (int attempt = 0; attempt < 120 && get == null; attempt++)
                {
                    try { get = Send(url + "/App/ROH?operation=Schema1*MyTable&id=7", null, out contentType); }
                    catch (WebException) { Thread.Sleep(500); }
                }

                Assert.EndsWith("type=Schema1 name=MyTable params=7", get);
                Assert.Equal("text/plain; charset=UTF-8", contentType);
                // The form field decodes to "operation=Schema2*Other&dddd0=x", so the expected
                // type is Schema2, the name Other and the params x.
                Assert.EndsWith("type=Schema2 name=Other params=x", Send(url + "/App/ROH", "request=operation%3DSchema2*Other%26dddd0%3Dx", out contentType));
                Assert.EndsWith("type=WebSchema name=MyTable params=", Send(url + "/ROH?operation=MyTable", null, out contentType));

                // Automatic decompression is off by default, so the raw gzip body is checked and
                // decompressed here.
                using (WebResponse zipped = WebRequest.Create(url + "/App/ROH?operation=Schema1*Zipped").GetResponse())
                {
                    Assert.Equal("gzip", zipped.Headers["Content-Encoding"]);
                    Assert.Equal("hello zipped", new StreamReader(new GZipStream(zipped.GetResponseStream(), CompressionMode.Decompress)).ReadToEnd());
                }
            }
            finally
            {
                // Sends SIGTERM to the script, waits up to 30 seconds for it to exit, then deletes
                // the site folder recursively.
                Process.Start("kill", "-TERM " + server.Id).WaitForExit();
                server.WaitForExit(30000);
                Directory.Delete(site, true);
            }
        }
    }
}
