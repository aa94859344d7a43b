using System;
using System.IO;
using DotNetAgent.Util;
using Xunit;

namespace WelreRel.SQLDBManager.Tests
{
    public class StartTests
    {
        [Fact]
        public void AgentWithoutDatabaseLogsAndReportsTheErrorOnce()
        {
            int port;
            string received;
            var appManager = Run.AppManager(out port, out received);
            try
            {
                string working = Run.Working("hostname=localhost," + Run.FreePort(), "portapm=" + port);
                using (var agent = Run.Agent(working))
                {
                    string output = agent.StandardOutput.ReadToEnd();
                    Assert.True(agent.WaitForExit(60000));
                    Assert.Contains("http://localhost:" + port + "/AppManager/xml/exceptionAddAuditData?apikey=&type=MSSQL-DB-server&error=", output);
                }
                string log = Run.Log(working);
                Assert.Contains("Using SQLAuth for retreiving servers : localhost,", log);
                Assert.Contains("Error in establishing Connection to retrieve all Servers..", log);
                Assert.Contains("{\"error\":", Assert.Single(File.ReadAllLines(received)));
            }
            finally
            {
                appManager.Kill();
            }
        }

        [Fact]
        public void ConfIsReadAsKeyValueLinesWithABase64Password()
        {
            string conf = Path.GetTempFileName();
            File.WriteAllLines(conf, new[] { "# comment=skipped", "", "  hostname = db1 , 1433 ", "portapm=8080", "empty=" });
            PropertyFileReader prop = PropertyFileReader.ReadFromFile(conf);
            Assert.Equal("db1 , 1433", prop.GetStringProperty("hostname"));
            Assert.Equal(8080, prop.GetIntProperty("portapm"));
            Assert.Equal("", prop.GetStringProperty("empty"));
            Assert.Null(prop.GetStringProperty("# comment"));
            Assert.Null(prop.Properties["encodekey"]);
            Assert.Equal("pässword", PasswordConverter.DecryptPassword("cMOkc3N3b3Jk"));
        }
    }
}
