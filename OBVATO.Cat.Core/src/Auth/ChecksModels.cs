/*
 * Records for the JSON bodies of the daily checks calls, with wire names fixed by
 * JsonPropertyName. Response fields are nullable, so missing values read as null.
 */
using System.Text.Json.Serialization;

namespace OBVATO.Cat.Core.Auth;

public sealed record ChecksReadResponse(
    [property: JsonPropertyName("used")] int? Used,
    [property: JsonPropertyName("limit")] int? Limit,
    [property: JsonPropertyName("day")] DateOnly? Day,
    [property: JsonPropertyName("resetsAt")] DateTimeOffset? ResetsAt);

/// <summary>
/// Asks for a number of checks, sending the caller's UTC offset in minutes.
/// </summary>
public sealed record ChecksTakeRequest(
    [property: JsonPropertyName("checks")] int Checks,
    [property: JsonPropertyName("utcOffsetMinutes")] int UtcOffsetMinutes);

public sealed record ChecksTakeResponse(
    [property: JsonPropertyName("granted")] int? Granted,
    [property: JsonPropertyName("used")] int? Used,
    [property: JsonPropertyName("limit")] int? Limit,
    [property: JsonPropertyName("day")] DateOnly? Day,
    [property: JsonPropertyName("resetsAt")] DateTimeOffset? ResetsAt);

/// <summary>
/// Returns checks, naming the day they were taken from.
/// </summary>
public sealed record ChecksGiveBackRequest(
    [property: JsonPropertyName("checks")] int Checks,
    [property: JsonPropertyName("day")] DateOnly Day);
