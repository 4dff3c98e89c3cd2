namespace OBVATO.Cat.Core.Instance.Limitations;

/// <summary>
/// One plan limit a run went over, with an optional detail for the report.
/// </summary>
public sealed record PlanLimitBreach(PlanLimit Limit, string? Detail = null);
