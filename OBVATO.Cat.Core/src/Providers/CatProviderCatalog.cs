using OBVATO.Cat.Core.Instance.CatCatalog;

namespace OBVATO.Cat.Core.Providers;

/// <summary>
/// The providers found once by the <see cref="IProvidersDiscoverer"/>; full names are matched
/// without regard to case.
/// </summary>
public class CatProviderCatalog : ICatProviderCatalog
{
    public CatProviderCatalog(IProvidersDiscoverer providersDiscoverer)
    {
        All = providersDiscoverer.DiscoverProviders().ToList();
        ByFullName = All.ToDictionary(p => p.FullName, StringComparer.OrdinalIgnoreCase);
    }

    public IReadOnlyDictionary<string, ProviderInfo> ByFullName { get; }
    public IReadOnlyList<ProviderInfo> All { get; }
}
