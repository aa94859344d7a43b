#region Using Directives

using System;
using WelreRel.DotNetAgent.BasicTypes.Logging;

#endregion

namespace WelreRel.SQLDBManager
{
    /// <summary>
    ///     Class to hold all Agent Specific configurations
    /// </summary>
    public class AuditLogConfig : IAgentLogConfig
    {
        #region IAgentLogConfig Members

        /// <summary>
        ///     Flag that denotes if Logging is enabled or not.
        /// </summary>
        public Boolean EnableLogs
        {
            // Logging cannot be turned off through this config.
            get { return true; }
        }

        /// <summary>
        ///     Denotes the directory other than the default log directory(HttpAgentLogger.LOGS_DEFAULT_PATH)
        /// </summary>
        public String LogDir
        {
            get {
                // An empty LogDir means LogDefaultPath from AuditLoggerConfig is used.
                return string.Empty;
            }
        }

        /// <summary>
        ///     Default Log Level.
        ///     INFO, DEBUG, WARNING and SEVERE are the values allowed and denote the level of detail that is printed in the log
        ///     files.
        /// </summary>
        public String LogLevel
        {
            // Fixed at DEBUG because every message in this service is written with DebugFormat;
            // any higher level would suppress all of them.
            get { return "DEBUG"; }
        }
        #endregion
    }
}
