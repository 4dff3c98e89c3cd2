using System.Text;

namespace OBVATO.Cat.Core.Instance.LicenseKeys;

/// <summary>
/// The licence key in effect on this machine, as far as CAT can tell: its status, where it came from and, when the key
/// could be read, its plan and validity. The key itself is kept only in masked form.
/// </summary>
public sealed record ResolvedLicenseKey(
    LicenseKeyStatus Status,
    LicenseKeySource Source,
    Plan? Plan,
    DateOnly? ValidFrom,
    DateOnly? ValidTo,
    string MaskedKey)
{
    /// <summary>
    /// Number of leading characters shown by <see cref="MaskedKey"/>, as <see cref="LicenseKeyInfo.ToString"/> shows.
    /// </summary>
    private const int VisibleCharacters = 6;

    /// <summary>
    /// No key set: status NotSet, source None, no plan and no dates.
    /// </summary>
    public static ResolvedLicenseKey NoLicense { get; } =
        new(LicenseKeyStatus.NotSet, LicenseKeySource.None, null, null, null, "");

    /// <summary>
    /// The key of a machine that has none; the same as <see cref="NoLicense"/>.
    /// </summary>
    public static ResolvedLicenseKey GetEmptyKey() => NoLicense;

    /// <summary>
    /// Turns a parsed key into the resolved form. Plan and dates are kept only for a key whose content was read and
    /// verified (Valid, Expired, Future); a key that failed is told apart as malformed, not matching its signature, or
    /// otherwise incorrect. The source is <see cref="LicenseKeySource.None"/>: the caller sets where the key came from.
    /// </summary>
    public static ResolvedLicenseKey From(LicenseKeyInfo info)
    {
        if (string.IsNullOrWhiteSpace(info.Key))
        {
            return NoLicense;
        }

        LicenseKeyStatus status = info.Status switch
        {
            Instance.LicenseKeyStatus.Valid => LicenseKeyStatus.Valid,
            Instance.LicenseKeyStatus.Expired => LicenseKeyStatus.Expired,
            Instance.LicenseKeyStatus.Future => LicenseKeyStatus.Future,
            _ when info.KeyAlgorithm == LicenseKeyAlgorithm.Unknown => LicenseKeyStatus.MalformedKey,
            _ when !info.IsMatching => LicenseKeyStatus.InvalidSignature,
            _ => LicenseKeyStatus.Incorrect
        };

        bool readable = status is LicenseKeyStatus.Valid or LicenseKeyStatus.Expired or LicenseKeyStatus.Future;

        return new ResolvedLicenseKey(
            status,
            LicenseKeySource.None,
            readable ? info.Plan : null,
            readable ? info.ValidFrom : null,
            readable ? info.ValidTo : null,
            Mask(info.Key));
    }

    /// <summary>
    /// Keeps the first six characters and replaces the rest with asterisks.
    /// </summary>
    private static string Mask(string key)
    {
        string trimmed = key.Trim();
        return trimmed.Length <= VisibleCharacters
            ? trimmed
            : trimmed[..VisibleCharacters] + new string('*', trimmed.Length - VisibleCharacters);
    }

    public override string ToString()
    {
        if (Status == LicenseKeyStatus.NotSet)
        {
            return "No license key is set.";
        }

        StringBuilder result = new();
        result.Append(MaskedKey).Append(", ").Append(Status);

        result.Append(Status switch
        {
            LicenseKeyStatus.Valid => $", {ValidFrom:O} - {ValidTo:O}",
            LicenseKeyStatus.Expired => $", was valid {ValidFrom:O} - {ValidTo:O}",
            LicenseKeyStatus.Future => $", will be valid {ValidFrom:O} - {ValidTo:O}",
            _ => ", unknown key"
        });

        if (Plan is { } plan)
        {
            result.Append($", plan: {plan}");
        }

        if (Source != LicenseKeySource.None)
        {
            result.Append(Source == LicenseKeySource.EnvironmentVariable
                ? " (from the CAT_LICENSE_KEY environment variable)"
                : " (stored on this machine)");
        }

        return result.ToString();
    }
}
