/*
 * Posts MSSQL audit records or error reports as HTTP POST requests to a server whose host and port
 * are read from a properties file under the current directory on each call. Each send method
 * builds its URL by passing a query path from getQuery or getErrorQuery through urlBuilder.
 * Failures are logged rather than thrown, and each send method returns a static count of
 * WebException failures that both methods share.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Net;
using DotNetAgent.Util;
using WelreRel.DotNetAgent.Logging;
using WelreRel.DotNetAgent.BasicTypes;

namespace WelreRel.SQLDBManager
{
    public class HttpSendAuditData
    {
		private const string METHOD = "POST";
		/// <summary>
		/// Running count of WebExceptions shared by SendData and SendErrorData across all calls; it
		/// is only incremented here, so callers get a cumulative total rather than the result of
		/// one call.
		/// </summary>
		private static int failconn=0;
		
		public static int SendData(Object data, string query)
        {
            // The config path is rebuilt from the process working directory on every call, so a
            // changed directory or edited file takes effect on the next send.
            var envpath = System.Environment.CurrentDirectory;
            envpath += "\\conf\\audits\\AuditXEventConfig.conf";
            var propertyReader = PropertyFileReader.ReadFromFile(envpath);
            // The query must begin with a slash, because urlBuilder appends it directly after the
            // port.
            string uri= urlBuilder("http", propertyReader.GetStringProperty("hostnameapm"), propertyReader.GetIntProperty("portapm"), query);
            WebResponse response = null;
            Stream stream = null;
            
            try
            {
                Console.WriteLine(uri);
                HttpWebRequest request = WebRequest.Create(uri) as HttpWebRequest;
                request.Method = METHOD;
                // The payload is whatever data.ToString() returns, encoded as UTF-8. ContentLength
                // is the byte count, so a two-byte character such as é counts as 2, and it has to
                // be set before GetRequestStream opens the body.
                Byte[] requestBuffer = Encoding.UTF8.GetBytes(data.ToString());
                request.ContentType = "application/json";
                request.ContentLength = requestBuffer.Length;
                stream = request.GetRequestStream();
                stream.Write(requestBuffer, 0, requestBuffer.Length);
                stream.Close();
                // GetResponse throws WebException for 4xx and 5xx statuses, so the else branch
                // below only sees other non-error codes.
                response = request.GetResponse();

                if ((response as HttpWebResponse).StatusCode == HttpStatusCode.OK)
                {
                    stream = response.GetResponseStream();
                    StreamReader resreader = new StreamReader(stream);
                    string resString = resreader.ReadToEnd();
                    // A body containing the success text is not logged; any other body is logged
                    // for debugging.
                    if (!resString.Contains("Audit Data sent successfully."))
                        AgentLogger.Instance.Log.DebugFormat("Response from server : {0}", resString);
                    resreader.Close();
                }
                else
                {
                    AgentLogger.Instance.Log.DebugFormat("StatusCode is not 200 for query {0}. Status Code : {1}", query, (response as HttpWebResponse).StatusCode);
                }
            }
            catch (WebException we)
            {
                // Only this exception type increments the counter; other exceptions are logged
                // without counting.
                failconn++;
                AgentLogger.Instance.Log.DebugFormat("WebException while sending data to server. {0}", we.Message);
                // Keeping the error response here lets the finally block close it; only its first
                // line is read, and only that line's length is logged.
                response = we.Response;
                if (response != null)
                {
                    stream = response.GetResponseStream();
                    StreamReader streamReader = new StreamReader(stream);
                    String result = streamReader.ReadLine();
                    AgentLogger.Instance.Log.DebugFormat("WebException response (length {0})", result != null ? result.Length : 0);
                    streamReader.Close();
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.DebugFormat("Exception in Response : {0} for query {1}.", e.GetType().ToString(),query);
                // response is still null when the failure happened before GetResponse returned,
                // for example while writing the body.
                if (response != null)
                {
                    if (response is HttpWebResponse)
                        AgentLogger.Instance.Log.DebugFormat("Response is HttpWebResponse. {0}-{1} for query {2}", e.Message, ((response as HttpWebResponse).StatusCode).ToString(),query);
                }
                else
                    AgentLogger.Instance.Log.DebugFormat("Response is null for query {0}. {1}", query, e.Message);
            }
            finally
            {
                // stream may already have been closed above; closing a Stream a second time has no
                // effect.
                if (stream != null)
                    stream.Close();

                if (response != null)
                    response.Close();
            }
            // Returns the running total rather than a per-call status; a value unchanged from
            // before the call means this call raised no WebException.
            return failconn;
        }



        /// <summary>
        /// Sends a POST whose error details travel only in the query string. Response and failure
        /// handling matches SendData, except that the body of a 200 response is always logged.
        /// </summary>
        public static int SendErrorData(string query)
        {
            var envpath = System.Environment.CurrentDirectory;
            envpath += "\\conf\\audits\\AuditXEventConfig.conf";
            var propertyReader = PropertyFileReader.ReadFromFile(envpath);
            string uri= urlBuilder("http", propertyReader.GetStringProperty("hostnameapm"), propertyReader.GetIntProperty("portapm"), query);
            WebResponse response = null;
            Stream stream = null;
            
            try
            {
                Console.WriteLine(uri);
                HttpWebRequest request = WebRequest.Create(uri) as HttpWebRequest;
                request.Method = METHOD;
                // No ContentLength or request stream is set, so the request goes out with an empty
                // body.
                response = request.GetResponse();

                if ((response as HttpWebResponse).StatusCode == HttpStatusCode.OK)
                {
                    stream = response.GetResponseStream();
                    StreamReader resreader = new StreamReader(stream);
                    string resString = resreader.ReadToEnd();
                    AgentLogger.Instance.Log.DebugFormat("Response from server : {0}", resString);
                    resreader.Close();
                }
                else
                {
                    AgentLogger.Instance.Log.DebugFormat("StatusCode is not 200 for query {0}. Status Code : {1}", query, (response as HttpWebResponse).StatusCode);
                }
            }
            catch (WebException we)
            {
                failconn++;
                AgentLogger.Instance.Log.DebugFormat("WebException while sending data to server. {0}", we.Message);
                response = we.Response;
                if (response != null)
                {
                    stream = response.GetResponseStream();
                    StreamReader streamReader = new StreamReader(stream);
                    String result = streamReader.ReadLine();
                    AgentLogger.Instance.Log.DebugFormat("WebException response (length {0})", result != null ? result.Length : 0);
                    streamReader.Close();
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.DebugFormat("Exception in Response : {0} for query {1}.", e.GetType().ToString(),query);
                if (response != null)
                {
                    if (response is HttpWebResponse)
                        AgentLogger.Instance.Log.DebugFormat("Response is HttpWebResponse. {0}-{1} for query {2}", e.Message, ((response as HttpWebResponse).StatusCode).ToString(),query);
                }
                else
                    AgentLogger.Instance.Log.DebugFormat("Response is null for query {0}. {1}", query, e.Message);
            }
            finally
            {
                if (stream != null)
                    stream.Close();

                if (response != null)
                    response.Close();
            }
            return failconn;
        }


        public static string urlBuilder(string protocol, string host, int port, string queryString)
        {
            StringBuilder url = new StringBuilder();
            url.Append(protocol)
              .Append("://")
              .Append(host)
              .Append(":")
              .Append(port.ToString())
              .Append(queryString);

            return url.ToString();
        }

        /// <summary>
        /// Builds the addAuditData path for one resource, with the type fixed to MSSQL-DB-server;
        /// the resource ID is inserted as given.
        /// </summary>
        public static string getQuery(string resourceID)
        {
            return "/AppManager/xml/addAuditData?apikey=" + "" + "&resourceID=" + resourceID + "&type=MSSQL-DB-server";
        }

        /// <summary>
        /// For example, an error of "a&amp;b c" becomes error=a%26b%20c, so the ampersand is not
        /// read as the start of a new parameter.
        /// </summary>
        public static string getErrorQuery(string error)
        {
            // The error text is escaped so reserved characters stay in the error value.
            return "/AppManager/xml/exceptionAddAuditData?apikey=&type=MSSQL-DB-server" + "&error=" + Uri.EscapeDataString(error);
        }



    }
}
