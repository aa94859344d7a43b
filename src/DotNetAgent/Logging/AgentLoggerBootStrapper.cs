/*
 * Sets up the agent's log4net logging in code. InitializeLogger must run first, because
 * ConfigureLogger reads the repository of the logger that InitializeLogger put on
 * AgentLogger.Instance. ConfigureLogger then adds one appending file appender to that repository
 * and sets the root level from the agent log configuration.
 */
using System;
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using WelreRel.DotNetAgent.BasicTypes.Logging;

namespace WelreRel.DotNetAgent.Logging
{
    public enum eLoggerFramework
    {
        Log4Net
    }

    /// <summary>
    ///     Sets up the agent's logger in code, from the two logging configurations.
    /// </summary>
    public static class AgentLoggerBootStrapper
    {
        public static void InitializeLogger(eLoggerFramework framework)
        {
            if (framework == eLoggerFramework.Log4Net)
                AgentLogger.Instance.Log = LogManager.GetLogger(typeof(AgentLogger));
        }

        /// <summary>
        ///     Writes to ApplicationName.log in LogDefaultPath, with LogDir in front of it when set;
        ///     each line names its thread.
        /// </summary>
        public static void ConfigureLogger(AgentLogger logger, ILoggerConfig loggerConfig, IAgentLogConfig logConfig)
        {
            // A null or empty LogDir leaves LogDefaultPath as it is; otherwise LogDir "/opt/agent"
            // and LogDefaultPath "logs" give the folder "/opt/agent/logs".
            String folder = String.IsNullOrEmpty(logConfig.LogDir) ? loggerConfig.LogDefaultPath : Path.Combine(logConfig.LogDir, loggerConfig.LogDefaultPath);
            PatternLayout layout = new PatternLayout("%date [%thread] %-5level - %message%newline");
            // log4net applies options only on ActivateOptions, so the layout is activated before
            // it is used and the appender only after all its properties are set.
            layout.ActivateOptions();
            FileAppender appender = new FileAppender();
            appender.File = Path.Combine(folder, loggerConfig.ApplicationName + ".log");
            appender.AppendToFile = true;
            appender.Layout = layout;
            appender.ActivateOptions();
            Hierarchy hierarchy = (Hierarchy)logger.Log.Logger.Repository;
            BasicConfigurator.Configure(hierarchy, appender);
            // When EnableLogs is false the root level is Off, whatever LogLevel says.
            hierarchy.Root.Level = logConfig.EnableLogs ? ToLevel(logConfig.LogLevel) : Level.Off;
        }

        private static Level ToLevel(String logLevel)
        {
            // Only these exact upper-case names are mapped; any other text, null included, gives
            // Info.
            switch (logLevel)
            {
                case "DEBUG": return Level.Debug;
                case "WARNING": return Level.Warn;
                case "SEVERE": return Level.Error;
                default: return Level.Info;
            }
        }
    }
}
