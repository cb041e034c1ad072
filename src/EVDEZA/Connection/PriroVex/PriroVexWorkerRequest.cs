using System;
using System.Collections.Generic;
using System.Text;
using System.Web;

namespace EVDEZA.Connection.PriroVex
{
    /// <summary>
    /// An ASP.NET request built from a PriroVex message: url, url arguments, body and headers.
    /// The response is not kept.
    /// </summary>
    public class PriroVexWorkerRequest : HttpWorkerRequest
    {
        private string url;
        private string urlArgs;
        private byte[] body;
        private Dictionary<string, string> headers;

        public PriroVexWorkerRequest(string url, string urlArgs, string body, Dictionary<string, string> headers)
        {
            this.url = url ?? string.Empty;
            // Arguments are stored without their leading '?', and GetRawUrl adds one back. For
            // example, url "/App/ROH" with "?id=7" or "id=7" gives the query "id=7" and the raw
            // URL "/App/ROH?id=7".
            this.urlArgs = (urlArgs ?? string.Empty).TrimStart('?');
            // Kept as UTF-8 bytes, so Content-Length counts bytes and not characters: "é" counts
            // 2.
            this.body = Encoding.UTF8.GetBytes(body ?? string.Empty);
            this.headers = headers ?? new Dictionary<string, string>();
        }

        public override string GetUriPath() { return url; }
        public override string GetQueryString() { return urlArgs; }
        public override string GetRawUrl() { return urlArgs.Length > 0 ? url + "?" + urlArgs : url; }
        /// <summary>
        /// The verb comes from the body alone, so an empty body always reads as GET.
        /// </summary>
        public override string GetHttpVerbName() { return body.Length > 0 ? "POST" : "GET"; }
        public override string GetHttpVersion() { return "HTTP/1.1"; }
        public override string GetRemoteAddress() { return "127.0.0.1"; }
        public override int GetRemotePort() { return 0; }
        public override string GetLocalAddress() { return "127.0.0.1"; }
        public override int GetLocalPort() { return 80; }
        public override byte[] GetPreloadedEntityBody() { return body; }
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }

        public override string GetKnownRequestHeader(int index)
        {
            // With an empty body, Content-Length falls through to the header lookup like any other
            // known header.
            if (index == HeaderContentLength && body.Length > 0)
            {
                return body.Length.ToString();
            }
            // Other known headers are looked up by their standard name, such as "Content-Type".
            return GetUnknownRequestHeader(GetKnownRequestHeaderName(index));
        }

        /// <summary>
        /// The RestToken keeps the header names in upper case.
        /// </summary>
        public override string GetUnknownRequestHeader(string name)
        {
            string value = null;
            // The name is upper-cased before lookup, so "Content-Type" matches the key
            // "CONTENT-TYPE". A header that is absent yields null.
            headers.TryGetValue(name.ToUpper(), out value);
            return value;
        }

        public override void SendStatus(int statusCode, string statusDescription) { }
        public override void SendKnownResponseHeader(int index, string value) { }
        public override void SendUnknownResponseHeader(string name, string value) { }
        public override void SendResponseFromMemory(byte[] data, int length) { }
        public override void SendResponseFromFile(string filename, long offset, long length) { }
        public override void SendResponseFromFile(IntPtr handle, long offset, long length) { }
        public override void FlushResponse(bool finalFlush) { }
        public override void EndOfRequest() { }
    }
}
