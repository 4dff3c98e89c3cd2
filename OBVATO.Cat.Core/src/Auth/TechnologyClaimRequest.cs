/*
 * Defines the JSON shapes for a technology claim. The request sends a "codes" array. The response
 * gives a granted flag and slot entries, each with a slot number, code, display name and optional
 * reassignment time. The JsonPropertyName attributes fix the camelCase field names.
 */
using System;
using System.Text.Json.Serialization;

namespace OBVATO.Cat.Core.Auth;

public sealed record TechnologyClaimRequest([property: JsonPropertyName("codes")] string[] Codes);

public sealed record TechnologySlotDto(
    [property: JsonPropertyName("slot")] int Slot,
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("reassignableAt")] DateTimeOffset? ReassignableAt);

public sealed record TechnologyClaimResponse(
    [property: JsonPropertyName("granted")] bool Granted,
    [property: JsonPropertyName("slots")] TechnologySlotDto[] Slots);
