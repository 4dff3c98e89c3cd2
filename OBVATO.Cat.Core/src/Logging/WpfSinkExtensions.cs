/*
 * Adds a WpfUI method to Serilog's sink configuration so WpfSink can be registered in a fluent
 * WriteTo call.
 */
using Serilog;
using Serilog.Configuration;
using Serilog.Events;

namespace OBVATO.Cat.Core.Logging
{
    public static class WpfSinkExtensions
    {
        public static LoggerConfiguration WpfUI(
            this LoggerSinkConfiguration loggerConfiguration,
            IFormatProvider formatProvider = null)
        {
            return loggerConfiguration.Sink(new WpfSink(formatProvider));
        }
    }
}
