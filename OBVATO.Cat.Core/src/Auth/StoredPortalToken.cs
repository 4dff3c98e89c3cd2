namespace OBVATO.Cat.Core.Auth;

/// <summary>
/// A personal access token the portal issued at sign-in, as kept on this machine.
/// </summary>
public sealed record StoredPortalToken(string Token, int TokenId, DateTimeOffset ExpiresOn, string Email);
