namespace OBVATO.Cat.Core;

/// <summary>
/// Resolves the CAT portal base URL, with an environment override for development against a
/// local API. An unset or blank override keeps the production portal.
/// </summary>
internal static class PortalUrlResolver
{
    public const string ProductionUrl = "https://portal.product.example";
    public const string EnvironmentVariableName = "CAT_PORTAL_URL";

    /// <summary>True when an override is set.</summary>
    public static bool IsOverridden =>
        !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(EnvironmentVariableName));

    /// <returns>The portal base URL with no trailing slash.</returns>
    public static string Resolve()
    {
        var configured = Environment.GetEnvironmentVariable(EnvironmentVariableName);
        if (string.IsNullOrWhiteSpace(configured))
            return ProductionUrl;

        var candidate = configured.Trim().TrimEnd('/');
        // Only absolute http or https URLs pass; a value like "localhost:5000" parses with the
        // scheme "localhost" and is rejected.
        if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            throw new Exceptions.CatException(
                $"{EnvironmentVariableName}='{configured}' is not a valid absolute http(s) URL. " +
                $"Fix it, or unset it to use {ProductionUrl}.",
                "Resolving the CAT portal URL.");
        }

        // The trimmed form is returned so callers can append "/api/..." without doubling the
        // slash.
        return candidate;
    }
}
