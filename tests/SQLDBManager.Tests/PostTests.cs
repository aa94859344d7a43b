using System;
using System.IO;
using System.Linq;
using WelreRel.DotNetAgent.Logging;
using Xunit;

namespace WelreRel.SQLDBManager.Tests
{
    public class PostTests
    {
        [Fact]
        public void RowsAreRecordedWithTheirResourceAndFailedPostsAreCounted()
        {
            int port;
            string received;
            var appManager = Run.AppManager(out port, out received);
            try
            {
                AgentLoggerBootStrapper.InitializeLogger(eLoggerFramework.Log4Net);
                // Each post below runs from a fresh working folder whose portapm names the port to
                // reach.
                Environment.CurrentDirectory = Run.Working("portapm=" + port);
                string rows = "[{\"event_type\":\"rpc_completed\",\"username\":\"sa\"},{\"event_type\":\"error_reported\",\"sql_text\":\"Login failed for user 'x'.\"}]";
                int failures = HttpSendAuditData.SendData(rows, HttpSendAuditData.getQuery("10000042"));
                Assert.Equal(new[] {
                    "{\"event_type\":\"rpc_completed\",\"username\":\"sa\",\"resourceID\":\"10000042\"}",
                    "{\"event_type\":\"error_reported\",\"sql_text\":\"Login failed for user \\u0027x\\u0027.\",\"resourceID\":\"10000042\"}"
                }, File.ReadAllLines(received));

                Assert.Equal(0, failures);

                // Nothing listens on a free port, so both posts fail. Each failure raises the
                // returned count by one.
                Environment.CurrentDirectory = Run.Working("portapm=" + Run.FreePort());
                Assert.Equal(failures + 1, HttpSendAuditData.SendData(rows, HttpSendAuditData.getQuery("10000042")));
                Assert.Equal(failures + 2, HttpSendAuditData.SendErrorData(HttpSendAuditData.getErrorQuery("down")));
            }
            finally
            {
                appManager.Kill();
            }
        }
    }
}
