using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using OBVATO.Cat.Core.Instance;

namespace OBVATO.Cat.Core.Auth;

/// <summary>
/// Reads the portal's plan assertion: <c>base64url(header).base64url(payload).base64url(signature)</c>,
/// the payload <c>{"v":1,"sub":..,"email":..,"name":..,"plan":..,"exp":..}</c>, signed by the portal with
/// ECDSA P-256 / SHA-256 over the first two parts.
/// </summary>
/// <remarks>
/// The signature is checked against the portal's public keys. This build holds none of them, so no
/// assertion verifies: it reads as <see cref="PlanAssertionStatus.InvalidSignature"/> and the plan stays
/// <see cref="Plan.Starter"/>, the unpaid plan. Nothing lets an assertion through unverified.
/// </remarks>
public sealed class PlanAssertionParser
{
    /// <summary>The payload format version this build reads.</summary>
    public const int SupportedVersion = 1;

    /// <summary>
    /// The portal's public signing keys, as SubjectPublicKeyInfo. Empty: the portal's keys are not part
    /// of this build.
    /// </summary>
    private static readonly IReadOnlyList<byte[]> PortalPublicKeys = [];

    private readonly TimeProvider _timeProvider;

    public PlanAssertionParser(TimeProvider timeProvider)
    {
        _timeProvider = timeProvider;
    }

    /// <summary>
    /// The assertion as far as it can be believed; a missing one has no signature and is
    /// <see cref="PlanAssertionStatus.InvalidSignature"/>.
    /// </summary>
    public ResolvedPlanAssertion Parse(string? assertion)
    {
        if (string.IsNullOrWhiteSpace(assertion))
        {
            return new ResolvedPlanAssertion(PlanAssertionStatus.InvalidSignature);
        }

        string[] parts = assertion.Trim().Split('.');
        if (parts.Length != 3)
        {
            return new ResolvedPlanAssertion(PlanAssertionStatus.Malformed);
        }

        AssertionPayload? payload;
        byte[] signature;
        try
        {
            payload = JsonSerializer.Deserialize<AssertionPayload>(Base64UrlDecode(parts[1]));
            signature = Base64UrlDecode(parts[2]);
        }
        catch (Exception exception) when (exception is FormatException or JsonException)
        {
            return new ResolvedPlanAssertion(PlanAssertionStatus.Malformed);
        }

        if (payload is null)
        {
            return new ResolvedPlanAssertion(PlanAssertionStatus.Malformed);
        }

        if (payload.Version != SupportedVersion)
        {
            return new ResolvedPlanAssertion(PlanAssertionStatus.UnsupportedVersion);
        }

        // Claims are returned only past this point, once the portal's signature is proven.
        if (!SignatureVerifies(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), signature))
        {
            return new ResolvedPlanAssertion(PlanAssertionStatus.InvalidSignature);
        }

        string email = payload.Email ?? string.Empty;
        string name = payload.Name ?? string.Empty;

        if (DateTimeOffset.FromUnixTimeSeconds(payload.Exp) <= _timeProvider.GetUtcNow())
        {
            return new ResolvedPlanAssertion(PlanAssertionStatus.Expired, payload.Sub, email, name, Exp: payload.Exp);
        }

        // Only named plans are taken; a number or an unknown code is reported, never cast.
        if (payload.Plan is not { } planCode
            || planCode.Any(char.IsDigit)
            || !Enum.TryParse(planCode, ignoreCase: true, out Plan plan))
        {
            return new ResolvedPlanAssertion(PlanAssertionStatus.UnknownPlan, payload.Sub, email, name, Exp: payload.Exp,
                UnknownPlanCode: payload.Plan);
        }

        return new ResolvedPlanAssertion(PlanAssertionStatus.Valid, payload.Sub, email, name, plan, payload.Exp);
    }

    // True when one of the portal's keys verifies the signature over the signed text
    private static bool SignatureVerifies(byte[] signedText, byte[] signature)
    {
        foreach (byte[] publicKey in PortalPublicKeys)
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(publicKey, out _);
            if (key.VerifyData(signedText, signature, HashAlgorithmName.SHA256))
            {
                return true;
            }
        }

        return false;
    }

    private static byte[] Base64UrlDecode(string text)
    {
        string padded = text.Replace('-', '+').Replace('_', '/');
        padded += (padded.Length % 4) switch
        {
            2 => "==",
            3 => "=",
            0 => string.Empty,
            _ => throw new FormatException("Not base64url.")
        };
        return Convert.FromBase64String(padded);
    }

    private sealed class AssertionPayload
    {
        [JsonPropertyName("v")] public int Version { get; set; }
        [JsonPropertyName("sub")] public int Sub { get; set; }
        [JsonPropertyName("email")] public string? Email { get; set; }
        [JsonPropertyName("name")] public string? Name { get; set; }
        [JsonPropertyName("plan")] public string? Plan { get; set; }
        [JsonPropertyName("exp")] public long Exp { get; set; }
    }
}
