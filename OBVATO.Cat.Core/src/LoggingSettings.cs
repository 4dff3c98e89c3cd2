/*
 * Holds whether logging is on, its Serilog level and the log path, all settable after
 * construction. ToString gives a one-line summary such as "LoggingSettings (OFF, level Fatal, path
 * /tmp/cat.log)".
 */
using Serilog.Events;

namespace OBVATO.Cat.Core;

public class LoggingSettings
{
    public bool IsLoggingTurnedOn { get; set; }
    public LogEventLevel LoggingLevel { get; set; }
    public string LoggingPath { get; set; }

    public LoggingSettings(bool isLoggingTurnedOn, LogEventLevel loggingLevel, string loggingPath)
    {
        IsLoggingTurnedOn = isLoggingTurnedOn;
        LoggingLevel = loggingLevel;
        LoggingPath = loggingPath;
    }

    public override string ToString()
    {
        var loggingStatus = IsLoggingTurnedOn ? "ON" : "OFF";
        return $"LoggingSettings ({loggingStatus}, level {LoggingLevel}, path {LoggingPath})";
    }
}
