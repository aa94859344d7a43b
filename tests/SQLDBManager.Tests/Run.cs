using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web.Script.Serialization;

namespace WelreRel.SQLDBManager.Tests
{
    /// <summary>
    ///     Starts the built agent, as its users do, from a working folder of its own.
    /// </summary>
    public static class Run
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// The folder five levels above Bin; the shipped working conf and the stubs' sources and
        /// builds are looked up under it.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(Bin, "../../../../.."));

        /// <summary>A new folder named working, holding the shipped conf with the given key=value lines in place of its own.</summary>
        public static string Working(params string[] changes)
        {
            // Each call makes a new GUID-named parent, so tests never share conf or logs; Log
            // expects the logs folder next to this working folder.
            string working = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "working");
            Directory.CreateDirectory(Path.Combine(working, "conf", "audits"));
            var lines = File.ReadAllLines(Path.Combine(Root, "working", "conf", "audits", "AuditXEventConfig.conf")).ToList();
            foreach (string change in changes)
            {
                // A change removes every line that starts with its key and "=" and is then
                // appended at the end, so a key the shipped conf lacks is added too; for example,
                // "portapm=5000" drops each existing "portapm=" line.
                lines.RemoveAll(line => line.StartsWith(change.Split('=')[0] + "="));
                lines.Add(change);
            }
            File.WriteAllLines(Path.Combine(working, "conf", "audits", "AuditXEventConfig.conf"), lines);
            File.WriteAllText(Path.Combine(working, "conf", "audits", "Configuration.json"), new JavaScriptSerializer().Serialize(new
            {
                MSSQLServerInstallationLocation = Path.Combine(Root, "stubs", "XEvent", "bin", "Linq"),
                MSSQLXECoreLocation = Path.Combine(Root, "stubs", "XEvent", "bin", "Core")
            }));
            return working;
        }

        public static Process Agent(string working)
        {
            return Mono(Path.Combine(Bin, "SQLDBManager.exe"), "", working);
        }

        public static Process Mono(string exe, string arguments, string folder)
        {
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            // MONO_IOMAP=all makes Mono map file paths case-insensitively and accept backslashes
            // in them.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(info);
        }

        public static string Log(string working)
        {
            string log = Path.Combine(working, "..", "logs", "auditevent", "SQLDBManager.log");
            if (!File.Exists(log))
                return "";
            // FileShare.ReadWrite lets the log be read while the agent still holds it open for
            // writing.
            using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        /// <summary>Waits until check holds, at most the given seconds.</summary>
        public static bool Until(Func<bool> check, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!check() && DateTime.Now < end)
                Thread.Sleep(250);
            // check runs once more after the loop, so a condition that becomes true right at the
            // deadline still counts.
            return check();
        }

        /// <summary>The monitoring-server stand-in on a free port, recording into file.</summary>
        public static Process AppManager(out int port, out string file)
        {
            port = FreePort();
            file = Path.GetTempFileName();
            return Stub("AppManager.exe", port + " \"" + file + "\"", port);
        }

        public static Process Stub(string exe, string arguments, int port)
        {
            Process stub = Mono(Path.Combine(Bin, exe), arguments, Bin);
            // Returns once the port accepts a connection or after 30 seconds, whichever comes
            // first; the process is returned in either case.
            Until(() => { try { new TcpClient("localhost", port).Close(); return true; } catch (SocketException) { return false; } }, 30);
            return stub;
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose a free port; the listener is stopped before returning,
            // so nothing holds the port afterwards.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    
        /// <summary>
        ///     The stand-ins on free ports: two SQL Server instances from fresh seed data, the first
        ///     holding the monitoring database, and the monitoring server.
        /// </summary>
        public sealed class Servers : IDisposable
        {
            /// <summary>
            /// These field initialisers run before the constructor, which writes First and Second
            /// into the seed text and the stubs' arguments.
            /// </summary>
            public readonly int First = FreePort(), Second = FreePort(), AppManagerPort;

            public readonly string Received;

            private readonly Process[] stubs;

            public Servers()
            {
                string seeds = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
                string sqlServer = Path.Combine(Root, "stubs", "SqlServer");
                Directory.CreateDirectory(seeds);
                File.Copy(Path.Combine(sqlServer, "sys.sql"), Path.Combine(seeds, "sys.sql"));
                // Every "14331" and "14332" in the amdb seed becomes the First and Second port.
                File.WriteAllText(Path.Combine(seeds, "amdb.sql"), File.ReadAllText(Path.Combine(sqlServer, "amdb.sql"))
                    .Replace("14331", First.ToString()).Replace("14332", Second.ToString()));
                stubs = new[]
                {
                    Stub("SqlServer.exe", First + " " + seeds + "/instance1 " + seeds + "/sys.sql " + seeds + "/amdb.sql", First),
                    Stub("SqlServer.exe", Second + " " + seeds + "/instance2 " + seeds + "/sys.sql", Second),
                    AppManager(out AppManagerPort, out Received)
                };
            }

            public string Working(params string[] changes)
            {
                // hostname and portapm come before the caller's changes, so a caller change with
                // either key replaces these defaults.
                return Run.Working(new[] { "hostname=localhost," + First, "portapm=" + AppManagerPort }.Concat(changes).ToArray());
            }

            public void Dispose()
            {
                foreach (Process stub in stubs)
                    stub.Kill();
            }
        }
    }
}
