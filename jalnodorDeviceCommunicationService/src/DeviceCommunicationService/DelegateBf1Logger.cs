/*
 * Implements the logging ILogger interface by forwarding every call to one of two replaceable
 * delegates. Plain messages go to LogDelegate with their level, and messages with an exception go
 * to LogExceptionDelegate. The named helpers fix the level: Warn maps to Warning, Info to
 * Information, Fatal to Critical. Both delegates default to no-ops, so an instance whose delegates
 * are never set drops every message.
 */
using caldatix.Common.Utilities.Logging;

namespace jalnodor.DeviceCommunicationService;

public class DelegateBf1Logger : ILogger
{
    public Action<LogLevel, string, object[]> LogDelegate { get; set; } =
        (_, _, _) => { };

    public Action<LogLevel, Exception?, string, object[]> LogExceptionDelegate { get; set; } =
        (_, _, _, _) => { };

    public void Log(LogLevel level, string format, params object[] args)
    {
        LogDelegate(level, format, args);
    }

    public void Log(LogLevel level, Exception ex, string format, params object[] args)
    {
        LogExceptionDelegate(level, ex, format, args);
    }

    public void Warn(string format, params object[] arg)
    {
        LogDelegate(LogLevel.Warning, format, arg);
    }

    public void Trace(string format, params object[] args)
    {
        LogDelegate(LogLevel.Trace, format, args);
    }

    public void Debug(string format, params object[] args)
    {
        LogDelegate(LogLevel.Debug, format, args);
    }

    public void Info(string format, params object[] args)
    {
        LogDelegate(LogLevel.Information, format, args);
    }

    public void Error(string format, params object[] args)
    {
        LogDelegate(LogLevel.Error, format, args);
    }

    public void Fatal(string format, params object[] args)
    {
        LogDelegate(LogLevel.Critical, format, args);
    }

    /// <summary>
    /// Section loggers are this same instance, so the name is ignored and any delegate change
    /// applies to every section.
    /// </summary>
    public ILogger CreateSectionLogger(string name)
    {
        return this;
    }
}
