namespace OBVATO.Cat.Core.Instance.Time {

    /// <summary>
    /// A <see cref="TimeProvider"/> pinned to a single date (midnight, UTC).
    /// It does not track the current time.
    /// </summary>
    internal sealed class FakeTodayTimeProvider : TimeProvider {
        private readonly DateTimeOffset _now;

        public FakeTodayTimeProvider(DateOnly today) {
            // The date is taken as midnight at offset zero, so GetUtcNow always returns the same
            // instant.
            _now = new DateTimeOffset(today.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
        }

        public override DateTimeOffset GetUtcNow() {
            return _now;
        }

        /// <summary>
        /// Reporting UTC as the local zone makes GetLocalNow equal GetUtcNow, with offset zero.
        /// </summary>
        public override TimeZoneInfo LocalTimeZone {
            get {
                return TimeZoneInfo.Utc;
            }
        }
    }
}
