namespace OBVATO.Cat.Core.Auth;

/// <summary>
/// Which of the paths CAT can unlock the plan with is the one this machine would use.
/// </summary>
public enum SignInStatusKind
{
    /// <summary>
    /// The license key variable is set but cannot be used.
    /// </summary>
    LicenseKeyVariableNotUsable,

    /// <summary>
    /// The buyer has a license key on this machine, and it decides what runs.
    /// </summary>
    LicenseKey,

    /// <summary>The token resolved and still authenticated when checked.</summary>
    SignedIn,

    /// <summary>Neither a variable is set nor is there a token file on disk.</summary>
    NotSignedIn,

    /// <summary>A token is present but the portal no longer accepts it.</summary>
    Rejected,

    /// <summary>A token file is there but cannot be read.</summary>
    Unreadable,

    /// <summary>The stored sign-in was refused.</summary>
    Refused,

    /// <summary>No answer could be had from the portal.</summary>
    Offline
}
