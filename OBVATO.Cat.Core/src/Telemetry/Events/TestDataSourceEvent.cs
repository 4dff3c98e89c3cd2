namespace OBVATO.Cat.Core.Telemetry.Events;

/// <summary>
/// Describes the outcome of one data source connection test. Every payload property is nullable, so
/// an event can be sent with only some of them set.
/// </summary>
public class TestDataSourceEvent : TelemetryEvent
{
    /// <inheritdoc />
    public override string EventCode => "test_data_source";

    /// <summary>The ADO.NET provider name (e.g. "System.Data.SqlClient").</summary>
    public string? Provider { get; set; }

    /// <summary>
    /// An integer that identifies which version of the provider‑testing
    /// mechanism produced the telemetry.
    /// </summary>
    public int? ProviderVersion { get; set; }

    /// <summary>Flags whether the connection test succeeded.</summary>
    public bool? Success { get; set; }

    /// <summary>Time taken to complete the test, expressed as a <see cref="TimeSpan"/>.</summary>
    public TimeSpan? Duration { get; set; }
}
