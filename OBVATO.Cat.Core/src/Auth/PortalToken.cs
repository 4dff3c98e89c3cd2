namespace OBVATO.Cat.Core.Auth;

/// <summary>
/// The single credential an invocation sends to the portal as its Authorization: Bearer token — the one shape
/// <see cref="IPatTokenProvider.GetToken"/> exposes, regardless of where it came from.
///
/// The metadata is present only in the file shape. The environment variable carries no metadata at all.
/// </summary>
public sealed record PortalToken(
    string Value,
    PortalTokenSource Source,
    int? TokenId = null,
    DateTimeOffset? ExpiresOn = null,
    string? Email = null);
