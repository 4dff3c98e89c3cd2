/*
 * Contract for finding the available providers, returned as ProviderInfo items.
 */
using System.Collections.Generic;

namespace OBVATO.Cat.Core.Providers;

public interface IProvidersDiscoverer
{
    IEnumerable<ProviderInfo> DiscoverProviders();
}
