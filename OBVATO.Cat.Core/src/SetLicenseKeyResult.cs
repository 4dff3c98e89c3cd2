using OBVATO.Cat.Core.Instance.LicenseKeys;

namespace OBVATO.Cat.Core;

/// <summary>
/// What happened when the user asked to replace the installed license key.
///
/// The two keys are deliberately different pieces of information. <c>AttemptedKey</c> is what
/// the user typed and what we refused to persist. <c>EffectiveKey</c> is what the process is
/// actually running as, which is the old key after a refusal or <see cref="ResolvedLicenseKey.NoLicense"/>
/// when refusing left nothing installed.
/// </summary>
public sealed record SetLicenseKeyResult(
    bool Accepted,
    ResolvedLicenseKey AttemptedKey,
    ResolvedLicenseKey EffectiveKey,
    string? Warning = null,
    bool HadStoredKey = false);
