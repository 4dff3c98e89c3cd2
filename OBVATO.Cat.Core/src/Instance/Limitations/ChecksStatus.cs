namespace OBVATO.Cat.Core.Instance.Limitations;

/// <summary>
/// What a cat user has spent of the day's checks, in local time. <c>ResetsAt</c> is the next local midnight.
/// </summary>
public sealed record ChecksStatus(int Used, int Limit, DateTimeOffset ResetsAt, ChecksSource Source)
{
    /// <summary>
    /// If the limit is lowered below what was spent, e.g. Used 120 and Limit 100, Left is 0 rather
    /// than negative.
    /// </summary>
    public int Left => Math.Max(0, this.Limit - this.Used);
}
