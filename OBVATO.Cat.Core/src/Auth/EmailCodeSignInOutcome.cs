namespace OBVATO.Cat.Core.Auth;

/// <summary>
/// What signing in with an emailed code resulted in.
/// </summary>
public enum EmailCodeSignInOutcome
{
    Confirmed,
    InvalidCode,
    RateLimited,
    Invalid,
    Unreachable,
    /// <summary>
    /// CAT_PORTAL_TOKEN is set, so the emailed code is not used.
    /// </summary>
    VariableSet,
    LicenseKeySet,
    LicenseKeyVariableNotUsable
}
