/*
 * Serves every request through one D4Application shared by the whole process and created lazily on
 * the first page load. Page_Load builds that host under a lock, then wraps the HTTP context in a
 * RestToken, passes it to the host, and copies the returned status, headers and body into the HTTP
 * response. It gzip-compresses the body when the token asks for it. Errors at any step are traced
 * with their whole inner-exception chain and are not passed on to the ASP.NET pipeline.
 */
using System;
using System.Diagnostics;
using EVDEZA.Connection.IIS;
using System.Configuration;
using System.Linq;
using System.Web;

namespace EVDEZA.Connection.IIS
{
    /// <summary>
    /// Web page that forwards every request to the hosted application.
    /// </summary>
    public class AspApp : System.Web.UI.Page
    {
        private static readonly object webLock = new object();
        /// <summary>
        /// Volatile so that a request reading it outside the lock sees either null or a fully
        /// set-up host; it stays null while creation keeps failing.
        /// </summary>
        private static volatile D4Application dotNetPlayerDomain = null;

        /// <summary>
        /// To trace the exception
        /// </summary>
        /// <param name="ex"></param>
        /// <param name="stackTrace"></param>
        public static void TraceException(Exception ex, bool stackTrace)
        {
            // Walks from the outermost exception inward, so an exception with one inner exception
            // writes two messages, or four lines with stack traces.
            while (ex != null)
            {
                System.Diagnostics.Trace.TraceError(ex.Message);

                if (stackTrace)
                    System.Diagnostics.Trace.TraceError(ex.StackTrace);

                ex = ex.InnerException;
            }
        }

        /// <summary>
        /// From ASP.
        /// </summary>
        protected void Page_Load(object sender, System.EventArgs e)
        {
            try
            {
                HttpContext httpContext = this.Context;
                string currentRequestUrl = httpContext.Request.Url.LocalPath;

                if (dotNetPlayerDomain == null)
                {
                    lock (webLock)
                    {
                        try
                        {
                            // Checked again inside the lock, so requests that arrive together
                            // before the host exists create it only once.
                            if (dotNetPlayerDomain == null)
                            {
                                HostInfos.HostLocation = HostInfos.HostFileLocation + "bin";
                                System.Diagnostics.Trace.TraceInformation(HostInfos.HostLocation);

                                // The host is shared only once it is set up, since other requests
                                // read the field without the lock.
                                D4Application host = new D4Application();
                                host.ApplicationName = "D4ASP";

                                // The default type is overridden only when the key is present;
                                // otherwise the host keeps its own value.
                                if (ConfigurationSettings.AppSettings.AllKeys.Contains("DefaultApplicationType"))
                                {
                                    host.DefaultApplicationType = ConfigurationSettings.AppSettings["DefaultApplicationType"];
                                }
                                dotNetPlayerDomain = host;
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failed creation is only traced: the field stays null, this request
                            // is not forwarded, and the next request tries again.
                            TraceException(ex, true);
                            System.Diagnostics.Trace.Flush();
                        }
                    }
                }

                if (dotNetPlayerDomain != null)
                {
                    var restToken = new RestToken(httpContext);
                    dotNetPlayerDomain.ExecuteUrlRequest(ref restToken);
                    // The server's answer becomes the HTTP response; the Content-type header sets its content type.
                    httpContext.Response.StatusCode = restToken.ResponseStatusCode;
                    foreach (string header in restToken.ResponseHeadersKeys)
                    {
                        httpContext.Response.AppendHeader(header, restToken.GetResponseHeaders(header));
                    }
                    // The Content-Encoding header that the flag added goes with gzip content, as on the pipe.
                    if (restToken.ResponseContentCompressed)
                    {
                        // The filter wraps the existing one and is set before the body is written,
                        // so the bytes written below pass through compression.
                        httpContext.Response.Filter = new System.IO.Compression.GZipStream(httpContext.Response.Filter, System.IO.Compression.CompressionMode.Compress);
                    }
                    // A null body leaves a response with only status and headers.
                    if (restToken.ResponseContent != null)
                    {
                        httpContext.Response.BinaryWrite(restToken.ResponseContent);
                    }
                }
            }
            catch (Exception ex)
            {
                TraceException(ex, true);
                System.Diagnostics.Trace.Flush();
            }
        }
    }
}
