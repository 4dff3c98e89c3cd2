/*
 * Serilog sink that turns each event into a LogEntry and passes it to the shared LogEventProvider,
 * which handles threading and buffering.
 */
using Serilog.Core;
using Serilog.Events;

namespace OBVATO.Cat.Core.Logging
{
    public class WpfSink : ILogEventSink
    {
        private readonly IFormatProvider _formatProvider;

        public WpfSink(IFormatProvider formatProvider)
        {
            _formatProvider = formatProvider;
        }

        public void Emit(LogEvent logEvent)
        {
            // Try to get the SourceContext property
            string sourceContext = null;
            if (logEvent.Properties.TryGetValue("SourceContext", out var sourceContextValue))
            {
                // A string scalar renders with surrounding double quotes, which Trim strips so
                // only the bare context name is stored.
                sourceContext = sourceContextValue.ToString().Trim('"');
            }

            // DateTimeOffset.DateTime keeps the clock time but drops the offset.
            var logEntry = new LogEntry(
                logEvent.Timestamp.DateTime,
                logEvent.Level,
                logEvent.RenderMessage(_formatProvider),
                logEvent.Exception,
                sourceContext
            );

            LogEventProvider.Instance.AddEntry(logEntry);
        }
    }
}
