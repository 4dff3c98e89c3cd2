namespace OBVATO.Cat.Core.Auth;

/// <summary>
/// What confirming a sign-up resulted in.
/// </summary>
public enum ConfirmSignUpOutcome
{
    /// <summary>
    /// The code was right and the account is now confirmed.
    /// </summary>
    Confirmed,
    InvalidCode,
    EmailTaken,
    UserNameTaken,
    RateLimited
}
