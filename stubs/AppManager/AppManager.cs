// Stand-in for the monitoring server: it takes the agent's two posts and records them.
// Usage: mono AppManager.exe <port> <file>
// addAuditData: the body must be a JSON array; each row is appended to <file> as one JSON line
// with its resourceID. exceptionAddAuditData: the error text is appended as {"error": ...}.
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Script.Serialization;

namespace WelreRel.SQLDBManager.Stubs
{
    static class AppManager
    {
        static void Main(string[] args)
        {
            // A plain HTTP/1.1 server: Mono's HttpListener refuses the agent's error report, a
            // POST that carries no Content-Length.
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            var json = new JavaScriptSerializer();
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    var head = new StringBuilder();
                    int next = 0;
                    while (!head.ToString().EndsWith("\r\n\r\n") && (next = stream.ReadByte()) >= 0)
                        head.Append((char)next);
                    if (next < 0)
                        continue;
                    if (head.ToString().Contains("100-continue"))
                        stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"), 0, 25);
                    Match length = Regex.Match(head.ToString(), @"Content-Length: *(\d+)", RegexOptions.IgnoreCase);
                    byte[] body = new byte[length.Success ? int.Parse(length.Groups[1].Value) : 0];
                    for (int read = 0; read < body.Length; )
                        read += stream.Read(body, read, body.Length - read);
                    Uri url = new Uri("http://localhost" + head.ToString().Split(' ')[1]);
                    NameValueCollection query = HttpUtility.ParseQueryString(url.Query);
                    string status = "200 OK";
                    string reply = "";
                    var lines = new List<string>();
                    if (url.AbsolutePath == "/AppManager/xml/addAuditData")
                    {
                        object[] rows = null;
                        try { rows = json.DeserializeObject(Encoding.UTF8.GetString(body)) as object[]; } catch (ArgumentException) { }
                        if (rows == null)
                            status = "400 Bad Request";
                        else
                        {
                            foreach (Dictionary<string, object> row in rows)
                            {
                                row["resourceID"] = query["resourceID"];
                                lines.Add(json.Serialize(row));
                            }
                            reply = "Audit Data sent successfully.";
                        }
                    }
                    else if (url.AbsolutePath == "/AppManager/xml/exceptionAddAuditData")
                        lines.Add(json.Serialize(new Dictionary<string, object> { { "error", query["error"] } }));
                    else
                        status = "404 Not Found";
                    File.AppendAllLines(args[1], lines);
                    byte[] answer = Encoding.UTF8.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: " + Encoding.UTF8.GetByteCount(reply) + "\r\nConnection: close\r\n\r\n" + reply);
                    stream.Write(answer, 0, answer.Length);
                }
            }
        }
    }
}
