/*
 * Turns a user-supplied level name and log path into a LoggingSettings object. The constructor
 * rejects null or empty input and then parses once, so LoggingSettings is always set after
 * construction and is never rebuilt.
 */
using OBVATO.Cat.Core.Exceptions;
using Serilog.Events;

namespace OBVATO.Cat.Core;

public class LogLevelParser
{
    public string LoggingPath { get; private set; }
    public LoggingSettings LoggingSettings { get; private set; }
    public string LoggingLevel { get; }

    public LogLevelParser(string loggingLevel, string loggingPath)
    {
        if (string.IsNullOrEmpty(loggingLevel))
            throw new ArgumentException("No logging level was provided.",
                nameof(loggingLevel));
        if (string.IsNullOrEmpty(loggingPath))
            throw new ArgumentException("No logging path was provided.",
                nameof(loggingPath));
        LoggingPath = loggingPath;
        LoggingLevel = loggingLevel;
        parse();
    }

    private void parse()
    {
        // The name "none" in any letter case turns logging off but is parsed as Fatal, so the
        // settings still carry a valid level. For example, "NONE" gives OFF at Fatal and "debug"
        // gives ON at Debug.
        var isLoggingTurnedOn = LoggingLevel.ToLower() != "none";
        var loggingLevelAdjustedForNone = LoggingLevel.ToLower() == "none" ? "Fatal" : LoggingLevel;
        // The parse ignores case, and a name that does not match throws CatException listing every
        // LogEventLevel name.
        if (!Enum.TryParse(loggingLevelAdjustedForNone, true, out LogEventLevel loggingLevel))
        {
            var logLevels = string.Join(", ", Enum.GetNames(typeof(LogEventLevel)));
            throw new CatException(

                $"Invalid logging level specified: '{loggingLevelAdjustedForNone}'. " +
                $"Try with 'none' if you don't need initial logging or any of these: {logLevels}.", "Setup initial logging.");
        }

        // A relative path resolves against the current working directory at construction time.
        var loggingPath = Path.GetFullPath(LoggingPath);

        LoggingSettings = new LoggingSettings(isLoggingTurnedOn, loggingLevel, loggingPath);
    }
}
