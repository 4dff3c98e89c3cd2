namespace OBVATO.Cat.Core.Auth;

/// <summary>
/// What revoking a token on the portal resulted in.
/// </summary>
public enum PortalRevokeOutcome
{
    /// <summary>The token was revoked.</summary>
    Revoked,

    /// <summary>The portal no longer had the token.</summary>
    AlreadyGone,

    /// <summary>The portal did not revoke the token.</summary>
    NotRevoked,

    /// <summary>The portal was not reached, so it cannot be said whether the token is still valid.</summary>
    NotAttempted
}
