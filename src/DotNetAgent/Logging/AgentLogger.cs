using log4net;

namespace WelreRel.DotNetAgent.Logging
{
    /// <summary>
    ///     The agent's one logger; Log is set by AgentLoggerBootStrapper.InitializeLogger.
    /// </summary>
    public class AgentLogger
    {
        public static readonly AgentLogger Instance = new AgentLogger();

        public ILog Log { get; set; }
    }
}
