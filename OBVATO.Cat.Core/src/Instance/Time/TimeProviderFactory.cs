/*
 * Supplies the real system clock as the process's time provider.
 */
using Serilog;

namespace OBVATO.Cat.Core.Instance.Time {
    internal static class TimeProviderFactory {
        public static TimeProvider Build(ILogger logger) {
            return TimeProvider.System;
        }
    }
}
