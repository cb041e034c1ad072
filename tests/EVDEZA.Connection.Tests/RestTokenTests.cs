/*
 * Checks how RestToken reads a request from a URL, a form body, its own XML message or a multipart
 * upload, and how it writes response headers and flushes a response. RecordingConnection collects,
 * in order, the byte messages FlushResponse sends. XmlMessage builds the XML request form by hand
 * with one header, one URL and one body.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Web;
using SylaRio.InterProcessComm;
using Xunit;

namespace EVDEZA.Connection.Tests
{
    public class RestTokenTests
    {
        /// <summary>
        /// Records what a token writes, as the server end of a pipe would send it.
        /// </summary>
        private class RecordingConnection : IInterProcessConnection
        {
            public List<byte[]> Messages = new List<byte[]>();

            public void WriteBytes(List<byte[]> messages)
            {
                Messages.AddRange(messages);
            }
        }

        private static string XmlMessage(string headerName, string headerValue, string url, string body)
        {
            // Values are inserted without XML escaping, so callers pass text with no markup
            // characters.
            return "<Message><Http><Headers><Header><Name>" + headerName + "</Name><Value>" + headerValue + "</Value></Header></Headers>"
                + "<Request><Url>" + url + "</Url><Body>" + body + "</Body></Request></Http></Message>";
        }

        [Fact]
        public void Url_FillsTheOperationFields()
        {
            // No body makes this a GET. The first path segment becomes the session name, and
            // operation splits at the star into type and name. id becomes the single parameter,
            // page sets the page index, assembly gains ".exe" and hwnd is read as a number.
            RestToken token = new RestToken("http://localhost/App/ROH?operation=Schema1*MyTable&id=7&page=3&assembly=Shell&hwnd=6699", null);

            Assert.Equal("GET", token.RequestType);
            Assert.Equal("/App/ROH", token.RequestUrl);
            Assert.Equal("App", token.OperationSessionName);
            Assert.True(token.IsOperationChannelLocal);
            Assert.Equal("Schema1", token.OperationType);
            Assert.Equal("MyTable", token.OperationName);
            Assert.Equal(new[] { "7" }, token.OperationParams);
            Assert.True(token.OperationPageIndexUsed);
            Assert.Equal(3, token.OperationPageIndex);
            Assert.Equal("Shell.exe", token.OperationAssembly);
            Assert.Equal(6699, token.OperationHWND);
            Assert.Equal(new[] { "7" }, new RestToken(token, true, false).OperationParams);

            // With three parts, the first names the channel; with two, as above, the channel is
            // local.
            RestToken remote = new RestToken("http://localhost/App/ROH?operation=Remote*Schema1*MyTable", null);
            Assert.Equal("Remote", remote.OperationCurrentChannel);
            Assert.Equal("Schema1", remote.OperationType);
            // Without an operation parameter, the type falls back to the last path segment.
            Assert.Equal("ROH", new RestToken("http://localhost/App/ROH?x=1", null).OperationType);

            CultureInfo culture = CultureInfo.CurrentCulture;
            // Under Turkish rules the letter i changes case differently, so this checks that the
            // parse gives the same type there too.
            CultureInfo.CurrentCulture = new CultureInfo("tr-TR");
            try
            {
                Assert.Equal("Schema1", new RestToken("http://localhost/App/ROH?operation=Schema1*MyTable", null).OperationType);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void Body_RequestOrContent()
        {
            // A body of the form request=<encoded query> is decoded and read like a query string,
            // and the request is reported as POST. dddd0 decodes to the parameter "a b".
            RestToken post = new RestToken("http://localhost/App/ROH", "request=" + HttpUtility.UrlEncode("operation=Schema1*MyTable&dddd0=a b"));
            Assert.Equal("POST", post.RequestType);
            Assert.Equal("Schema1", post.OperationType);
            Assert.Equal("MyTable", post.OperationName);
            Assert.Equal(new[] { "a b" }, post.OperationParams);

            // A body of any other form stays in OperationBody, and the operation still comes from
            // the URL.
            RestToken plain = new RestToken("http://localhost/App/ROH?operation=Schema1*MyTable", "raw data");
            Assert.Equal("raw data", plain.OperationBody);
            Assert.Equal("MyTable", plain.OperationName);

            // content names a file, URL-decoded, and leaves OperationName empty.
            RestToken content = new RestToken("http://localhost/TestHost/Site?content=page%20one.html", null);
            Assert.Equal("page one.html", content.OperationContentName);
            Assert.Equal(string.Empty, content.OperationName);
        }

        [Fact]
        public void XmlMessage_IsReadBack()
        {
            RestToken token = new RestToken("http://localhost/App/ROH?operation=Schema1*MyTable&id=7&name=a%26b&page=2", null);

            // Round trip through the XML message: %26 decodes to "a&b", which must survive the XML
            // escaping and come back as the second parameter.
            RestToken read = new RestToken(token.ConvertToXmlMessage(Encoding.UTF8), false);

            Assert.True(read.IsPriroVexToken);
            Assert.Equal("/App/ROH", read.RequestUrl);
            Assert.Equal("Schema1", read.OperationType);
            Assert.Equal("MyTable", read.OperationName);
            Assert.Equal(new[] { "7", "a&b" }, read.OperationParams);
            Assert.Equal(2, read.OperationPageIndex);
        }

        [Fact]
        public void ResponseHeaders_AreWrittenAndReadBack()
        {
            RestToken token = new RestToken("http://localhost/App/ROH", null);
            // The value holds <, " and >, so writing and reading the header XML must escape and
            // unescape them.
            token.SetResponseHeaders("X-Custom", "a<\"b\">");
            token.ResponseContentType = "text/plain";

            RestToken read = new RestToken();
            read.SetResponseHeaderXml(token.GetHeaderResponseDictionaryXml());

            Assert.Equal("a<\"b\">", read.GetResponseHeaders("X-Custom"));
            // ResponseContentType is reported as the Content-type header.
            Assert.Equal("text/plain", read.GetResponseHeaders("Content-type"));
            Assert.Equal(token.ResponseHeadersKeys, read.ResponseHeadersKeys);
        }

        [Fact]
        public void CompressedResponse_IsFlushedAsGzip()
        {
            RestToken token = new RestToken("http://localhost/App/ROH", null);
            RecordingConnection connection = new RecordingConnection();
            token.SetServerConnection(connection);
            token.ResponseContentCompressed = true;
            token.SetResponseContent("hello hello hello");
            // FlushResponse sends four messages in the same order the pipe test reads them:
            // status, header XML, content type, then content, here gzip-compressed.
            token.FlushResponse();

            Assert.Equal(4, connection.Messages.Count);
            Assert.Contains("Name=\"Content-Encoding\" Value=\"gzip\"", Encoding.UTF8.GetString(connection.Messages[1]));
            GZipStream gzip = new GZipStream(new MemoryStream(connection.Messages[3]), CompressionMode.Decompress);
            Assert.Equal("hello hello hello", new StreamReader(gzip).ReadToEnd());

            token.ResponseContentCompressed = false;
            // Turning compression off removes the Content-Encoding header again.
            Assert.Null(token.GetResponseHeaders("Content-Encoding"));

            RestToken empty = new RestToken("http://localhost/App/ROH", null);
            RecordingConnection emptyConnection = new RecordingConnection();
            empty.SetServerConnection(emptyConnection);
            empty.ResponseContentCompressed = true;
            empty.FlushResponse();
            // With no content, the fourth message is empty rather than a gzip stream of nothing.
            Assert.Empty(emptyConnection.Messages[3]);
        }

        [Fact]
        public void MultipartUpload_LandsInUploadDirectory()
        {
            // The data holds 0, CR LF pairs and 255, so cutting at a blank line or decoding it as
            // text would break the comparisons below.
            byte[] data = { 66, 77, 0, 13, 10, 13, 10, 255 };
            MemoryStream body = new MemoryStream();
            byte[] head = Encoding.ASCII.GetBytes("--AaB03x\r\nContent-Disposition: form-data; name=\"Filename\"\r\n\r\nIMAGE.BMP\r\n"
                + "--AaB03x\r\nContent-Disposition: form-data; name=\"Filedata\"; filename=\"IMAGE.BMP\"\r\nContent-Type: image/bmp\r\n\r\n");
            byte[] tail = Encoding.ASCII.GetBytes("\r\n--AaB03x--\r\n");
            body.Write(head, 0, head.Length);
            body.Write(data, 0, data.Length);
            body.Write(tail, 0, tail.Length);
            // The body is URL-encoded (%3d is =), so the request reads as operation=Up*File.
            string xml = XmlMessage("Content-Type", "multipart/form-data; boundary=AaB03x", "/App/ROH", "request=operation%3dUp*File");

            RestToken token = new RestToken(xml, body.ToArray(), false);

            Assert.Equal("Up", token.OperationType);
            // The upload is saved under HostInfos.UploadDirectory with the file name it was sent
            // with, and RemoveUploadedFile deletes it.
            Assert.StartsWith(HostInfos.UploadDirectory, token.RequestUploadFile);
            Assert.EndsWith("IMAGE.BMP", token.RequestUploadFile);
            Assert.Equal(data, token.RequestUploadData);
            Assert.Equal(data, File.ReadAllBytes(token.RequestUploadFile));
            token.RemoveUploadedFile();
            Assert.False(File.Exists(token.RequestUploadFile));
        }

        [Fact]
        public void ApplicationServerUrlRequestHeaders_AnswersWithTheRequestHeaders()
        {
            RestToken token = new RestToken(XmlMessage("Host", "example.org", "/App/ApplicationServerUrlRequestHeaders", string.Empty), false);

            // The header name comes back upper-cased, and no operation is parsed for this path. A
            // URL-built token, which has no headers, gets empty content.
            Assert.Equal("<HttpHeaders><HttpHeader Name=\"HOST\" Value=\"example.org\" /></HttpHeaders>", Encoding.UTF8.GetString(token.ResponseContent));
            Assert.Equal(string.Empty, token.OperationType);
            Assert.Empty(new RestToken("http://localhost/App/ApplicationServerUrlRequestHeaders", null).ResponseContent);
        }
    }
}
