using OBVATO.Cat.Core.Instance;
using OBVATO.Cat.Core.Instance.LicenseKeys;

namespace OBVATO.Cat.Core.Auth;

/// <summary>Result of a portal sign-in or status check.</summary>
/// <param name="Kind">Machine-readable resolution outcome.</param>
/// <param name="Message">Human-facing reason the request resolved this way.</param>
/// <param name="Email">Email bound to the token, when reported.</param>
/// <param name="Plan">Tool tier granted to the token.</param>
/// <param name="Source">Where the token came from.</param>
/// <param name="ExpiresOn">Trial/subscription expiry, when reported.</param>
/// <param name="DaysLeft">Days remaining, when reported.</param>
/// <param name="FromCache">True when the result was answered from cached data.</param>
/// <param name="CacheExpiresAt">Cache freshness deadline.</param>
/// <param name="StoredKeyNotValid">Non-null when the stored or environment key is not valid.</param>
/// <param name="UnrecognizedPlan">Non-null when an unrecognized plan value was delivered; carries that plan id verbatim.</param>
public sealed record SignInStatus(
    SignInStatusKind Kind,
    string? Message = null,
    string? Email = null,
    Plan? Plan = null,
    PortalTokenSource? Source = null,
    DateTimeOffset? ExpiresOn = null,
    int? DaysLeft = null,
    bool FromCache = false,
    DateTimeOffset? CacheExpiresAt = null,
    ResolvedLicenseKey? StoredKeyNotValid = null,
    string? UnrecognizedPlan = null);

/// <summary>Result of signing out.</summary>
public sealed record StoredSignOutResult(
    StoredSignOutOutcome Outcome,
    string? Email = null,
    PortalRevokeOutcome Revoke = PortalRevokeOutcome.NotAttempted,
    bool FileExists = false);

/// <summary>Result of an email-code sign-in request.</summary>
public sealed record EmailCodeSignInResult(
    EmailCodeSignInOutcome Outcome,
    string? Message = null,
    IReadOnlyList<string>? ValidationMessages = null,
    string? Email = null,
    Plan? Plan = null,
    bool AccountCreated = false,
    DateTimeOffset? ExpiresOn = null,
    int? DaysLeft = null);

/// <summary>Result of confirming an email-code verification code.</summary>
public sealed record EmailCodeConfirmResult(
    EmailCodeConfirmOutcome Outcome,
    string? Message = null,
    IReadOnlyList<string>? ValidationMessages = null,
    IssuedPortalToken? Issued = null);
