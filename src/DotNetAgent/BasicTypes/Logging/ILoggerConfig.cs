using System;

namespace WelreRel.DotNetAgent.BasicTypes.Logging
{
    /// <summary>
    ///     Logging specific configurations: the log file's name and its default folder.
    /// </summary>
    public interface ILoggerConfig
    {
        String ApplicationName { get; }

        String LogDefaultPath { get; }
    }
}
