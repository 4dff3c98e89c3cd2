using OBVATO.Cat.Core.Providers;

namespace OBVATO.Cat.Core.Instance.CatCatalog;
/// <summary>
/// Read-only view of the loaded provider catalog.
/// </summary>
public interface ICatProviderCatalog
{
    /// <summary>
    /// Keyed by full provider name, meaning name and version together.
    /// </summary>
    IReadOnlyDictionary<string, ProviderInfo> ByFullName { get; }
    IReadOnlyList<ProviderInfo> All { get; }
}
