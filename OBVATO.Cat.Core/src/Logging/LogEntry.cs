/*
 * Holds one log event in immutable form, fixed at construction, and derives a three-letter level
 * tag for compact display.
 */
using Serilog.Events;

namespace OBVATO.Cat.Core.Logging
{
    public class LogEntry
    {
        /// <summary>
        /// Exception and sourceContext default to null, so callers may omit them.
        /// </summary>
        public LogEntry(DateTime timestamp, LogEventLevel level, string message, Exception exception = null, string sourceContext = null)
        {
            this.Timestamp = timestamp;
            this.Level = level;
            this.Message = message;
            this.Exception = exception;
            this.SourceContext = sourceContext;
        }

        public DateTime Timestamp { get; }
        public LogEventLevel Level { get; }
        /// <summary>
        /// Five levels have fixed tags; any other level, such as Verbose, falls to the default
        /// branch, which takes the first three letters of its upper-cased name, giving "VER".
        /// </summary>
        public string LevelShort
        {
            get
            {
                switch (Level)
                {
                    case LogEventLevel.Information:
                        return "INF";
                    case LogEventLevel.Warning:
                        return "WRN";
                    case LogEventLevel.Error:
                        return "ERR";
                    case LogEventLevel.Debug:
                        return "DBG";
                    case LogEventLevel.Fatal:
                        return "FTL";
                    default:
                        return Level.ToString().ToUpper().Substring(0, 3);
                }
            }
        }
        public string Message { get; }
        public Exception Exception { get; }
        public string SourceContext { get; }
    }
}
