/*
 * Declares immutable records for a sign-up flow: three JSON response bodies for signing up,
 * confirming the sign-up and resending the code, plus three result records. The attributes pin
 * each property to a fixed camelCase JSON name, so a rename in C# leaves the wire format
 * unchanged.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace OBVATO.Cat.Core.Auth;

/// <summary>
/// Success and lack of permission are separate flags, with per-field problems carried in
/// ValidationErrors.
/// </summary>
public sealed record SignUpResponseBody(
    [property: JsonPropertyName("signUpSuccessful")] bool SignUpSuccessful,
    [property: JsonPropertyName("notEnoughPermissions")] bool NotEnoughPermissions,
    [property: JsonPropertyName("validationErrors")] ValidationErrorDto[] ValidationErrors,
    [property: JsonPropertyName("message")] string Message);

/// <summary>
/// Invalid code, taken email and taken user name each get their own flag rather than a shared code.
/// </summary>
public sealed record ConfirmSignUpResponseBody(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("invalidCode")] bool InvalidCode,
    [property: JsonPropertyName("emailTaken")] bool EmailTaken,
    [property: JsonPropertyName("userNameTaken")] bool UserNameTaken,
    [property: JsonPropertyName("notEnoughPermissions")] bool NotEnoughPermissions,
    [property: JsonPropertyName("validationErrors")] ValidationErrorDto[] ValidationErrors,
    [property: JsonPropertyName("message")] string Message);

public sealed record ResendSignUpCodeResponseBody(
    [property: JsonPropertyName("notEnoughPermissions")] bool NotEnoughPermissions,
    [property: JsonPropertyName("validationErrors")] ValidationErrorDto[] ValidationErrors,
    [property: JsonPropertyName("message")] string Message);

public sealed record SignUpFieldError(string FieldName, string Message);

/// <summary>
/// Pairs a message with per-field errors, and reports rate limiting as its own flag.
/// </summary>
public sealed record SignUpResult(bool Success, string Message, IReadOnlyList<SignUpFieldError> FieldErrors, bool RateLimited);

public sealed record ConfirmSignUpResult(ConfirmSignUpOutcome Outcome, string Message);

/// <summary>
/// Has no success flag, only a message and whether the request was rate limited.
/// </summary>
public sealed record ResendSignUpCodeResult(string Message, bool RateLimited);
