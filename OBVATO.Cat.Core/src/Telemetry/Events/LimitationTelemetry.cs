using OBVATO.Cat.Core.Instance.Limitations;

namespace OBVATO.Cat.Core.Telemetry.Events;

/// <summary>
/// The numeric limits of the plan in effect; null means no limit.
/// </summary>
public record LimitationTelemetry(int? ChecksPerDay, int? MaximumNumberOfThreads, int? MaximumNumberOfTestsPerRun)
{
    /// <summary>
    /// Null when no limitation is known.
    /// </summary>
    public static LimitationTelemetry? From(Limitation? limitation)
    {
        if (limitation is null) return null;
        return new LimitationTelemetry(
            limitation.ChecksPerDay,
            limitation.MaximumNumberOfThreads,
            limitation.MaximumNumberOfTestsPerRun);
    }
}
