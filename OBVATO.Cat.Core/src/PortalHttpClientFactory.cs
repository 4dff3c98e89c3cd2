namespace OBVATO.Cat.Core;

/// <summary>
/// Builds an HttpClient whose base address is the CAT portal URL.
/// </summary>
internal static class PortalHttpClientFactory
{
    /// <summary>
    /// The handler parameter allows a custom message handler; both branches set the same base
    /// address.
    /// </summary>
    public static HttpClient Create(IDefaultsProvider defaults, HttpMessageHandler? handler = null)
    {
        return handler is null
            ? new HttpClient { BaseAddress = new Uri(defaults.CatPortalUrl) }
            : new HttpClient(handler) { BaseAddress = new Uri(defaults.CatPortalUrl) };
    }
}
