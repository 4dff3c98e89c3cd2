namespace OBVATO.Cat.Core.Telemetry.Events;

/// <summary>
/// A run that a startup gate refused before it did anything; reported through <see cref="ICatSession.SaveGateRefusal"/>.
/// </summary>
public class StartupGateRefusedEvent : TelemetryEvent
{
    public override string EventCode => "startup_gate_refused";

    /// <summary>
    /// The gate that refused the run.
    /// </summary>
    public StartupGate Gate { get; set; }
}
