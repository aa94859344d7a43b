#region Using Directives

using System;
using System.IO;
using WelreRel.DotNetAgent.BasicTypes.Logging;

#endregion

namespace WelreRel.SQLDBManager
{
    /// <summary>
    ///     Class to hold logging specific configurations
    /// </summary>
    public class AuditLoggerConfig : ILoggerConfig
    {
        #region ILoggerConfig Members

        /// <summary>
        ///     App Name where the Agent is embedded
        /// </summary>
        public string ApplicationName
        {
            // Fixed name under which this service's logs are identified.
            get { return "SQLDBManager"; }
        }

        /// <summary>
        ///     Default Location of the log files.If the LogDir is not specified as part of the agent.conf, this directory is used.
        ///     Preferrably should be relative path so that Logdir is pre-pended if present.
        /// </summary>
        public string LogDefaultPath
        {
            // The path is relative to the working directory, e.g. "C:\app\bin" gives
            // "C:\app\bin\..\logs\auditevent". Changing the working directory moves the logs.
            get { return Environment.CurrentDirectory + Path.DirectorySeparatorChar + ".." +
                Path.DirectorySeparatorChar + "logs" + Path.DirectorySeparatorChar + "auditevent"; }
        }

        #endregion 
    }
}
