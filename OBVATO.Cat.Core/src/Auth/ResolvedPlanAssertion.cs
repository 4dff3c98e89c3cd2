using OBVATO.Cat.Core.Instance;

namespace OBVATO.Cat.Core.Auth;

/// <summary>
/// The decoded, verified payload of a plan assertion.
/// When <see cref="Status"/> is not <see cref="PlanAssertionStatus.Valid"/> the claim fields
/// are only meaningful if the signature verified (see <see cref="PlanAssertionStatus"/>).
/// </summary>
public sealed record ResolvedPlanAssertion(
    PlanAssertionStatus Status,
    int Sub = 0,
    string Email = "",
    string Name = "",
    Plan Plan = Plan.Starter,
    long Exp = 0,
    string? UnknownPlanCode = null)
{
    /// <summary>True only when the assertion fully verified.</summary>
    public bool IsValid => Status == PlanAssertionStatus.Valid;
}
