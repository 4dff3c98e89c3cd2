using OBVATO.Cat.Core.Instance;
using OBVATO.Cat.Core.Instance.LicenseKeys;
using OBVATO.Cat.Core.Telemetry;
using OBVATO.Cat.Core.Telemetry.Events;
using Serilog;
using LicenseKeyStatus = OBVATO.Cat.Core.Instance.LicenseKeys.LicenseKeyStatus;
using ILicenseKeyParser = OBVATO.Cat.Core.Instance.LicenseKeys.ILicenseKeyParser;

namespace OBVATO.Cat.Core.Commands;

/// <summary>
/// Installs a license key on this machine, or removes it when the key is blank. A key that does not verify is refused and nothing is
/// stored: the machine keeps running on the key it had.
/// </summary>
internal class SetLicenseKeyCommand : CatCommand
{
    private readonly ICatInstanceManager catInstanceManager;
    private readonly ILicenseKeyParser licenseKeyParser;

    public SetLicenseKeyCommand(ILogger logger, ITelemetryService telemetryService, ICatInstanceManager catInstanceManager,
        ILicenseKeyParser licenseKeyParser) : base(logger, telemetryService)
    {
        this.catInstanceManager = catInstanceManager;
        this.licenseKeyParser = licenseKeyParser;
    }

    public SetLicenseKeyResult? Result { get; private set; }

    protected override string CommandName => "set_license_key";
    protected override string ErrorMessage => "Failed to set the license key.";

    private SetLicenseKeyCommandParameters Parameters => CatCommandParameters as SetLicenseKeyCommandParameters
                                                         ?? throw new Exception("Expected SetLicenseKeyCommandParameters");

    protected override void CreateTelemetryEvent()
    {
        telemetryEvent = new SetRegistrationKeyEvent();
    }

    protected override void PerformJob()
    {
        bool hadStoredKey = !string.IsNullOrWhiteSpace(catInstanceManager.Config?.LicenseKey);
        ResolvedLicenseKey previous = catInstanceManager.ResolvedLicenseKey;
        string key = Parameters.LicenseKey?.Trim() ?? "";

        if (key.Length == 0)
        {
            // A blank key removes the stored one.
            catInstanceManager.SetLicenseKey("");
            Result = new SetLicenseKeyResult(true, ResolvedLicenseKey.NoLicense, catInstanceManager.ResolvedLicenseKey,
                VariableWarning(catInstanceManager.ResolvedLicenseKey), hadStoredKey);
        }
        else
        {
            ResolvedLicenseKey attempted = licenseKeyParser.ParseKey(key);
            if (attempted.Status != LicenseKeyStatus.Valid)
            {
                // Refused: nothing is written, and the process goes on with the key it had.
                logger.Warning("The license key was refused: {key}", attempted.ToString());
                Result = new SetLicenseKeyResult(false, attempted, previous, null, hadStoredKey);
            }
            else
            {
                catInstanceManager.SetLicenseKey(key);
                ResolvedLicenseKey effective = catInstanceManager.ResolvedLicenseKey;
                Result = new SetLicenseKeyResult(true, attempted, effective, VariableWarning(effective), hadStoredKey);
            }
        }

        Parameters.CatSession.ResolvedLicenseKey = Result.EffectiveKey;
        Parameters.CatSession.RecomputeEffectivePlan();
    }

    /// <summary>
    /// The environment variable's key wins over the stored one, which the user is told about.
    /// </summary>
    private static string? VariableWarning(ResolvedLicenseKey effective) =>
        effective.Source == LicenseKeySource.EnvironmentVariable
            ? "The CAT_LICENSE_KEY environment variable is set; CAT runs on its key, not on the stored one, until the variable is removed."
            : null;

    protected override void CollectTelemetry()
    {
        SetRegistrationKeyEvent setRegistrationKeyEvent = telemetryEvent as SetRegistrationKeyEvent ?? throw new Exception();
        // Only the masked key leaves the machine.
        setRegistrationKeyEvent.RegistrationKey = Result?.AttemptedKey.MaskedKey ?? "";
    }
}
