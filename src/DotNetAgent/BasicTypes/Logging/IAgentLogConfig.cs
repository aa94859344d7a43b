using System;

namespace WelreRel.DotNetAgent.BasicTypes.Logging
{
    /// <summary>
    ///     Agent specific logging configurations: on or off, a folder put in front of the
    ///     default path, and the level (INFO, DEBUG, WARNING or SEVERE).
    /// </summary>
    public interface IAgentLogConfig
    {
        Boolean EnableLogs { get; }

        String LogDir { get; }

        String LogLevel { get; }
    }
}
