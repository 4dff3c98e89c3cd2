using System.Globalization;
using OBVATO.Cat.Core.Instance;
using OBVATO.Cat.Core.Instance.LicenseKeys;

namespace OBVATO.Cat.Core.Telemetry.Events;

/// <summary>
/// The licence key in effect: status, source, plan and validity, with the key itself only masked.
/// </summary>
public record EffectiveLicenseKeyTelemetry(string Status, string Source, Plan? Plan, string? ValidFrom,
    string? ValidTo, string? MaskedKey)
{
    /// <summary>
    /// Null when no key was resolved.
    /// </summary>
    public static EffectiveLicenseKeyTelemetry? From(ResolvedLicenseKey? key)
    {
        if (key is null) return null;
        return new EffectiveLicenseKeyTelemetry(
            key.Status.ToString(),
            key.Source.ToString(),
            key.Plan,
            FormatDate(key.ValidFrom),
            FormatDate(key.ValidTo),
            key.MaskedKey);
    }

    private static string? FormatDate(DateOnly? date) => date?.ToString("O", CultureInfo.InvariantCulture);
}
