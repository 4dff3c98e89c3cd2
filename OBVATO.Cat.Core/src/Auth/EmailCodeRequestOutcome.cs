namespace OBVATO.Cat.Core.Auth;

/// <summary>
/// What asking for an emailed sign-in code resulted in.
/// </summary>
public enum EmailCodeRequestOutcome
{
    Sent,
    TooManyCodes,
    RateLimited,
    Invalid,
    Unreachable,
    /// <summary>
    /// CAT_PORTAL_TOKEN is set, so no code is asked for.
    /// </summary>
    VariableSet,
    LicenseKeySet,
    LicenseKeyVariableNotUsable
}
