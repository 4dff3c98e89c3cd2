namespace OBVATO.Cat.Core.Auth;

/// <summary>
/// What the portal answered when an emailed sign-in code was checked.
/// </summary>
public enum EmailCodeConfirmOutcome
{
    /// <summary>
    /// The code was right and the buyer is signed in.
    /// </summary>
    Confirmed,
    InvalidCode,
    RateLimited,
    Invalid
}
