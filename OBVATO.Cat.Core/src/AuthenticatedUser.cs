using OBVATO.Cat.Core.Auth;
using OBVATO.Cat.Core.Instance;

// In the root namespace so ITelemetrySessionInfo (OBVATO.Cat.Core.Telemetry) sees it without a using.
namespace OBVATO.Cat.Core;

/// <summary>
/// The buyer the portal said the sign-in belongs to, and the plan that answer proves.
/// </summary>
/// <param name="UserID">The portal's account id; the checks are counted under it.</param>
/// <param name="Email">The account's email.</param>
/// <param name="UserName">The account's user name, when the portal gave one.</param>
/// <param name="Plan">The plan of a verified assertion, else <see cref="Plan.Starter"/>.</param>
/// <param name="UnrecognizedPlanCode">The plan code of a verified assertion this build does not know, else null.</param>
/// <param name="FromCache">True when the answer was read from <see cref="IAuthCacheStore"/> because the portal could not be reached.</param>
/// <param name="ExpiresAt">When the answer stops counting.</param>
public sealed record AuthenticatedUser(
    int UserID,
    string Email,
    string? UserName,
    Plan Plan,
    string? UnrecognizedPlanCode,
    bool FromCache,
    DateTimeOffset? ExpiresAt)
{
    /// <summary>
    /// The user of a "me" answer. The plan is the assertion's only when it verified; any other status
    /// leaves the unpaid plan, so neither the unsigned plan text nor a cached copy can raise it.
    /// </summary>
    public static AuthenticatedUser From(MeResponse me, ResolvedPlanAssertion assertion, bool fromCache)
        => new(
            me.UserID,
            me.Email,
            me.UserName,
            assertion.IsValid ? assertion.Plan : Plan.Starter,
            assertion.Status == PlanAssertionStatus.UnknownPlan ? assertion.UnknownPlanCode : null,
            fromCache,
            me.ExpiresAt);
}
