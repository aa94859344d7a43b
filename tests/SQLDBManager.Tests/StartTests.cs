/*
 * Checks that PropertyFileReader reads key=value lines from a temporary file: comment and blank
 * lines are skipped, and keys and values are trimmed while inner spaces are kept. An empty value
 * reads as "", and a missing key reads as null. It also checks that PasswordConverter decodes a
 * Base64 UTF-8 password.
 */
using System;
using System.IO;
using DotNetAgent.Util;
using Xunit;

namespace WelreRel.SQLDBManager.Tests
{
    public class StartTests
    {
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
