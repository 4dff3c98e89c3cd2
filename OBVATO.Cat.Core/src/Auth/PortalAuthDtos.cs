using System.Text.Json.Serialization;

namespace OBVATO.Cat.Core.Auth;

// ---------------------------------------------------------------------------
// Payloads of the portal's sign-in, token and account calls (PortalAuthClient).
// ---------------------------------------------------------------------------

/// <summary>
/// One refused field of a request; FieldName is the request's camelCase member.
/// </summary>
public sealed record ValidationErrorDto(
    [property: JsonPropertyName("fieldName")] string FieldName,
    [property: JsonPropertyName("message")] string Message);

/// <summary>
/// The pair an email-and-password sign-in or a refresh answers with.
/// </summary>
public sealed record TokenResponse(
    [property: JsonPropertyName("accessToken")] string AccessToken,
    [property: JsonPropertyName("refreshToken")] string RefreshToken);

/// <summary>
/// Body of <c>api/auth/refresh</c> and <c>api/auth/signout</c>: the refresh token to spend or revoke.
/// </summary>
public sealed record RefreshRequest(
    [property: JsonPropertyName("refreshToken")] string RefreshToken);

/// <summary>
/// Who the presented sign-in belongs to. Plan is the portal's plan code as text and decides nothing
/// here: only PlanAssertion, signed by the portal and read by <see cref="PlanAssertionParser"/>, can.
/// ExpiresAt is when this answer stops counting, also offline from the cache.
/// </summary>
public sealed record MeResponse(
    [property: JsonPropertyName("userID")] int UserID,
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("userName")] string? UserName,
    [property: JsonPropertyName("plan")] string? Plan,
    [property: JsonPropertyName("planAssertion")] string? PlanAssertion,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset? ExpiresAt);

/// <summary>
/// A short-lived, single-use code that opens the buyer's sign-in in the web application.
/// </summary>
public sealed record HandoffResponse(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset ExpiresAt);

public sealed record SignInRequest(
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("password")] string Password);

public sealed record SignUpRequest(
    [property: JsonPropertyName("userName")] string UserName,
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("password")] string Password,
    [property: JsonPropertyName("passwordRepeat")] string PasswordRepeat,
    [property: JsonPropertyName("acceptTermsOfUse")] bool AcceptTermsOfUse,
    [property: JsonPropertyName("acceptPrivacyPolicy")] bool AcceptPrivacyPolicy);

public sealed record ConfirmSignUpRequest(
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("code")] string Code);

public sealed record ResendSignUpCodeRequest(
    [property: JsonPropertyName("email")] string Email);
