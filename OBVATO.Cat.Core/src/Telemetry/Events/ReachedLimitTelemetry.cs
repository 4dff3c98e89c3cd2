namespace OBVATO.Cat.Core.Telemetry.Events;

/// <summary>
/// One plan limit the command ran into, named as the PlanLimit member, with the breach's detail.
/// </summary>
public record ReachedLimitTelemetry(string Limit, string? Detail);
