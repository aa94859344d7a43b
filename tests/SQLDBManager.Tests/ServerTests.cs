/*
 * Runs the agent as a separate process against test database servers from the shared Run.Servers
 * fixture, then checks its log (Run.Log) and the lines it posted, which are collected in the
 * servers.Received file. Each run gets its own working directory from servers.Working. Execute
 * changes data in the first server's amdb database to set up each scenario. Any test that changes
 * shared rows or tables puts them back in a finally block, so later tests on the same fixture see
 * the original data.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace WelreRel.SQLDBManager.Tests
{
    public class ServerTests : IClassFixture<Run.Servers>
    {
        private readonly Run.Servers servers;

        public ServerTests(Run.Servers servers)
        {
            this.servers = servers;
        }

        private void Execute(string sql, params object[] values)
        {
            using (var con = new SqlConnection("Server=localhost," + servers.First + "; Database=amdb; User Id=amuser; password=ampass"))
            {
                con.Open();
                var command = new SqlCommand(sql, con);
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                command.ExecuteNonQuery();
            }
        }

        [Fact]
        public void MonitoringDatabaseRefusingTheLoginIsLoggedAndReportedOnce()
        {
            // The working directory gets a password setting holding the Base64 form of "wrong", so
            // the agent's login to the monitoring database is refused.
            string working = servers.Working("password=" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("wrong")));
            using (var agent = Run.Agent(working))
            {
                // Standard output is read to the end before WaitForExit, which means the agent
                // must exit by itself. Reading first also keeps a full output pipe from blocking
                // the child process.
                string output = agent.StandardOutput.ReadToEnd();
                Assert.True(agent.WaitForExit(60000));
                Assert.Contains("http://localhost:" + servers.AppManagerPort + "/AppManager/xml/exceptionAddAuditData?apikey=&type=MSSQL-DB-server&error=", output);
            }
            string log = Run.Log(working);
            Assert.Contains("[1] DEBUG - Using SQLAuth for retreiving servers : localhost," + servers.First, log);
            Assert.Contains("Error in establishing Connection to retrieve all Servers..", log);
            Assert.Single(File.ReadAllLines(servers.Received), line => line.StartsWith("{\"error\":\"Login failed for user \\u0027amuser\\u0027."));
        }

        [Fact]
        public void AuditedServersAndTheirRunningSessionsAreFoundAndAFailingServerEndsAlone()
        {
            string first = "localhost," + servers.First, second = "localhost\\INST1," + servers.Second;
            string working = servers.Working();
            using (var agent = Run.Agent(working))
            {
                // Four start lines are expected: the two audit sessions on each of the two
                // servers.
                Assert.True(Run.Until(() => Regex.Matches(Run.Log(working), "Starting Data Collection").Count == 4, 60));
                agent.Kill();
            }
            string log = Run.Log(working);
            Assert.Contains("Using SQLAuth for : auditor and " + first, log);
            Assert.Contains("Using SQLAuth for : auditor and " + second, log);
            Assert.DoesNotContain("14333", log);
            foreach (string server in new[] { first, second })
            {
                Assert.Contains("[" + server + "] DEBUG - 65536 : AuditLogins", log);
                Assert.Contains("[" + server + "] DEBUG - 65537 : AuditBatches", log);
                Assert.Contains("[AuditLogins#" + server + "] DEBUG - Starting Data Collection for AuditLogins on server " + server, log);
            }
            Assert.DoesNotContain("StoppedAudit", log);

            // The second server's password no longer fits the encodekey: its thread ends, the first goes on.
            Execute("update AM_RESOURCECONFIG set PASSWORD = EncryptByPassPhrase('other', 'audit1') where RESOURCEID = 10000002");
            // The finally block encrypts the password again with the original passphrase, so later
            // tests can still log in to the second server.
            try
            {
                working = servers.Working();
                using (var agent = Run.Agent(working))
                {
                    // Now only the first server's two sessions should start, and the agent must
                    // still be running.
                    Assert.True(Run.Until(() => Regex.Matches(Run.Log(working), "Starting Data Collection").Count == 2, 60));
                    Assert.False(agent.HasExited);
                    agent.Kill();
                }
                log = Run.Log(working);
                Assert.Contains("Aborting thread " + second + " due to", log);
                Assert.Contains("Login failed for user 'auditor'.", log);
                Assert.Contains("[AuditBatches#" + first + "] DEBUG - Starting Data Collection", log);
            }
            finally
            {
                Execute("update AM_RESOURCECONFIG set PASSWORD = EncryptByPassPhrase('amkey', 'audit1') where RESOURCEID = 10000002");
            }
        }

        [Fact]
        public void TheResolverLeavesAssembliesItDoesNotKnowToOthers()
        {
            // Calls the private resolve handler through reflection. It must return null for an
            // assembly name it does not handle, whether or not a requesting assembly is given.
            MethodInfo resolve = typeof(Loader).GetMethod("CurrentDomain_AssemblyResolve", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.Null(resolve.Invoke(new Loader(), new object[] { null, new ResolveEventArgs("Unrelated", null) }));
            Assert.Null(resolve.Invoke(new Loader(), new object[] { null, new ResolveEventArgs("Unrelated, Version=1.0.0.0", typeof(Loader).Assembly) }));
        }

        [Fact]
        public void ListedEventsOfARunningSessionArePostedWhenAnEventComesAfter30Seconds()
        {
            // Each row is one event of the AuditBatches session: @p0 is the event name, @p1 the
            // actions JSON and @p2 the fields JSON.
            string insert = "insert into sys.xe_events (session_name, name, actions, fields) values ('AuditBatches', @p0, @p1, @p2)";
            Execute(insert, "sql_batch_completed", "{\"username\":\"sa\",\"database_name\":\"amdb\",\"sql_text\":\"select 1\",\"cpu_time\":\"7\"}", "{}");
            Execute(insert, "sql_statement_starting", "{\"username\":\"unlisted\"}", "{}");
            Execute(insert, "error_reported", "{\"username\":\"bob\",\"sql_text\":\"\"}", "{\"message\":\"Login failed for user \u0027bob\u0027.\"}");
            Execute(insert, "error_reported", "{\"username\":\"carol\"}", "{\"message\":\"Deadlock\"}");
            string working = servers.Working();
            using (var agent = Run.Agent(working))
            {
                try
                {
                    Assert.True(Run.Until(() => Run.Log(working).Contains("Starting Data Collection for AuditBatches on server localhost," + servers.First), 60));
                    // Waits just over 30 seconds so that the next inserted event arrives after
                    // that interval.
                    Thread.Sleep(31000);
                    Execute(insert, "rpc_completed", "{\"client_app_name\":\"app\"}", "{}");
                    Assert.True(Run.Until(() => File.ReadAllLines(servers.Received).Any(line => line.Contains("rpc_completed")), 30));

                    // A read that fails (the events table is gone) is reported with its own message.
                    Execute("alter table sys.xe_events rename to xe_events_gone");
                    try
                    {
                        // Only an error line that mentions the missing table counts here, as
                        // opposed to other error lines.
                        Assert.True(Run.Until(() => File.ReadAllLines(servers.Received).Any(line => line.StartsWith("{\"error\":") && line.Contains("no such table")), 30));
                    }
                    finally
                    {
                        Execute("alter table sys.xe_events_gone rename to xe_events");
                    }
                }
                finally
                {
                    agent.Kill();
                }
            }
            // Only lines with a resourceID are event rows; the error lines posted earlier are left
            // out.
            var rows = File.ReadAllLines(servers.Received).Select(line => new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(line))
                .Where(row => row.ContainsKey("resourceID")).ToList();
            Assert.All(rows, row => Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{7}$", row["collect_system_time"]));
            // Each row is turned into sorted key=value pairs, so the order of keys inside a row
            // does not matter, but the order of rows does. The statement from the unlisted user
            // and the Deadlock error are expected to be missing. The posted login error takes its
            // sql_text from the event's message field.
            Assert.Equal(new[]
            {
                "database_name=amdb;event_type=sql_batch_completed;resourceID=10000001;sql_text=select 1;username=sa",
                "event_type=error_reported;resourceID=10000001;sql_text=Login failed for user 'bob'.;username=bob",
                "client_app_name=app;event_type=rpc_completed;resourceID=10000001"
            }, rows.Select(row => string.Join(";", row.Where(value => value.Key != "collect_system_time").OrderBy(value => value.Key).Select(value => value.Key + "=" + value.Value))));
        }
    }
}
