using OBVATO.Cat.Core.Auth;

namespace OBVATO.Cat.Core.Telemetry.Events;

/// <summary>
/// The signed-in portal user; the email travels only as its hash.
/// </summary>
public record SignedInUserTelemetry(int UserID, string? EmailHash, bool FromCache, string? UnrecognizedPlanCode)
{
    /// <summary>
    /// Null when nobody is signed in.
    /// </summary>
    public static SignedInUserTelemetry? From(AuthenticatedUser? user)
    {
        if (user is null) return null;
        return new SignedInUserTelemetry(
            user.UserID,
            string.IsNullOrWhiteSpace(user.Email) ? null : TelemetryEvent.HashValue(user.Email.Trim().ToLowerInvariant()),
            user.FromCache,
            user.UnrecognizedPlanCode);
    }
}
