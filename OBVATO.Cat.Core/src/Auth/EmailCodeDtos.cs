/*
 * Defines the JSON payloads for an email-code flow, where one call asks for a code to be sent to
 * an address and a second call confirms that code. The first four records are serialized, and
 * their wire names are fixed by JsonPropertyName attributes, so renaming a C# property does not
 * change the JSON. The last two records are host-side results that carry an outcome, messages, an
 * optional plan, or an issued token.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

using OBVATO.Cat.Core.Instance;

namespace OBVATO.Cat.Core.Auth;

// ---------------------------------------------------------------------------
// Endpoint payloads.
// ---------------------------------------------------------------------------

public sealed record EmailCodeRequestRequest(
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("userName"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string UserName);

/// <summary>
/// Reply to a code request: TooManyCodes is a separate flag, and the message and validation errors
/// are nullable so they can be left empty.
/// </summary>
public sealed record EmailCodeRequestResponseBody(
    [property: JsonPropertyName("tooManyCodes")] bool TooManyCodes,
    [property: JsonPropertyName("message")] string? Message,
    [property: JsonPropertyName("validationErrors")]
    ValidationErrorDto[]? ValidationErrors);

/// <summary>
/// Confirmation sends back the same email together with the code that was received.
/// </summary>
public sealed record EmailCodeConfirmRequest(
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("code")] string Code);

/// <summary>
/// Confirmation reply: the token, token ID and expiry are nullable, so one shape can carry both a
/// success reply and an invalid-code or validation failure.
/// </summary>
public sealed record EmailCodeConfirmResponseBody(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("accountCreated")] bool AccountCreated,
    [property: JsonPropertyName("email")] string? Email,
    [property: JsonPropertyName("userName")] string? UserName,
    [property: JsonPropertyName("token")] string? Token,
    [property: JsonPropertyName("personalAccessTokenID")] int? PersonalAccessTokenID,
    [property: JsonPropertyName("expiresOn")] DateTimeOffset? ExpiresOn,
    [property: JsonPropertyName("invalidCode")] bool InvalidCode,
    [property: JsonPropertyName("message")] string? Message,
    [property: JsonPropertyName("validationErrors")]
    ValidationErrorDto[]? ValidationErrors);

// ---------------------------------------------------------------------------
// Host-side results — not serialized.
// ---------------------------------------------------------------------------

/// <summary>
/// Result of requesting a sign-up code.
/// </summary>
public sealed record EmailCodeRequestResult(
    EmailCodeRequestOutcome Outcome,
    string? Message = null,
    IReadOnlyList<string>? ValidationMessages = null,
    Plan? Plan = null);

/// <summary>
/// Token issued by a portal identity operation.
/// </summary>
public sealed record IssuedPortalToken(
    string Token,
    int TokenId,
    DateTimeOffset ExpiresOn,
    string Email,
    string UserName,
    bool AccountCreated);
