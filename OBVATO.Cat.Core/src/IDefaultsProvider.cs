namespace OBVATO.Cat.Core;

/// <summary>
/// The places and the limits a CAT Instance goes to when it has no setting of its own - the portal, where to buy a plan, where to fetch a key and how
/// long to wait on those.
/// </summary>
public interface IDefaultsProvider
{
    /// <summary>
    /// The portal's base address; every portal call goes to it.
    /// </summary>
    string CatPortalUrl { get; }

    /// <summary>
    /// Whether <see cref="CatPortalUrl"/> is taken from an override.
    /// </summary>
    bool IsPortalUrlOverridden { get; }

    string DashboardUrl { get; }

    string UpgradeUrl { get; }

    string FeedbackUrl { get; }

    /// <summary>
    /// Where the buyer creates personal access tokens; shown in sign-in messages.
    /// </summary>
    string PatsUrl { get; }

    string TermsOfUseUrl { get; }

    string PrivacyPolicyUrl { get; }

    string GetLicenseUrl { get; }

    string PasswordResetUrl { get; }

    /// <summary>
    /// Where CAT Engine keeps its configuration - the directory this build's own dot-files live in.
    /// </summary>
    string CatConfigDirectory { get; }

    /// <summary>
    /// How long a telemetry log may take to reach the portal.
    /// </summary>
    int TelemetryTimeoutSeconds { get; }

    /// <summary>
    /// How long to wait for the portal's answer to the website handoff.
    /// </summary>
    int PortalHandoffTimeoutSeconds { get; }

    /// <summary>
    /// The largest telemetry payload sent.
    /// </summary>
    int MaxTelemetryPayloadBytes { get; }
}
