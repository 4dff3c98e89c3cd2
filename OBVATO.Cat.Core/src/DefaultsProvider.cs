namespace OBVATO.Cat.Core;

/// <summary>
/// The defaults of this build: the portal from <see cref="PortalUrlResolver"/> (<c>CAT_PORTAL_URL</c>), the page addresses under it, the
/// configuration directory from <see cref="PlatformFolders"/>, and the timeouts and payload size of the portal calls.
/// </summary>
public class DefaultsProvider : IDefaultsProvider
{
    private readonly Lazy<string> catConfigDirectory = new(PlatformFolders.ConfigDirectory);

    /// <summary>
    /// Resolves the portal address once, so a malformed <c>CAT_PORTAL_URL</c> fails here rather than at the first call.
    /// </summary>
    public DefaultsProvider()
    {
        CatPortalUrl = PortalUrlResolver.Resolve();
        IsPortalUrlOverridden = PortalUrlResolver.IsOverridden;
    }

    public string CatPortalUrl { get; }

    public bool IsPortalUrlOverridden { get; }

    /// <summary>
    /// The server the legacy <c>CatRestClient</c> talks to (<c>auth/signin</c>, <c>pools/heartbeat</c>, templates): the portal, with a trailing slash.
    /// </summary>
    public string CatServerUrl => CatPortalUrl.TrimEnd('/') + "/";

    public string DashboardUrl => Page("dashboard");

    public string UpgradeUrl => Page("pricing");

    public string FeedbackUrl => Page("feedback");

    public string PatsUrl => Page("developer/personal-access-tokens");

    public string TermsOfUseUrl => Page("terms-of-use");

    public string PrivacyPolicyUrl => Page("privacy-policy");

    public string GetLicenseUrl => Page("licenses");

    public string PasswordResetUrl => Page("reset-password");

    /// <summary>
    /// Created on first use, so merely building the defaults touches no folder.
    /// </summary>
    public string CatConfigDirectory => catConfigDirectory.Value;

    public int TelemetryTimeoutSeconds => 10;

    public int PortalHandoffTimeoutSeconds => 15;

    public int MaxTelemetryPayloadBytes => 1024 * 1024;

    private string Page(string relativePath) => CatPortalUrl + "/" + relativePath;
}
