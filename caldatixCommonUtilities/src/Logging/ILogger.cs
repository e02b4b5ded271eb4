using System;

namespace caldatix.Common.Utilities.Logging
{
    /// <summary>
    /// Logger handed to the Bluetooth libraries; messages are composite format strings with their
    /// arguments.
    /// </summary>
    public interface ILogger
    {
        void Log(LogLevel level, string format, params object[] args);

        void Log(LogLevel level, Exception ex, string format, params object[] args);

        void Warn(string format, params object[] args);

        void Trace(string format, params object[] args);

        void Debug(string format, params object[] args);

        void Info(string format, params object[] args);

        void Error(string format, params object[] args);

        void Fatal(string format, params object[] args);

        /// <summary>
        /// A logger for one named part of the caller.
        /// </summary>
        ILogger CreateSectionLogger(string name);
    }
}
