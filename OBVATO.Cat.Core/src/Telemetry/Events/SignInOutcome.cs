/*
 * Outcomes of a sign-in, including offline outcomes with or without a cache.
 */
namespace OBVATO.Cat.Core.Telemetry.Events;

public enum SignInOutcome
{
    Unknown,
    Succeeded,
    NotAuthenticated,
    PlanInsufficient,
    OfflineHydratedFromCache,
    OfflineNoCache
}
