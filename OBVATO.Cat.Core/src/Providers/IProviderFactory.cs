/*
 * GetProvider can also be tied to a data-source name, a connection manager, a slot and a provider
 * collection, all defaulting to null. CreateProvider takes only the name-and-version, the context
 * and the settings.
 */
using OBVATO.Cat.Core.Executors;

namespace OBVATO.Cat.Core.Providers;

public interface IProviderFactory
{
    Provider GetProvider(string providerNameAndVersion, string context, Row settings, string? dataSourceName = null, IConnectionManager? connectionManager = null, ConnectionSlot? slot = default, List<Provider>? providersCollection = null);
    Provider CreateProvider(string providerNameAndVersion, string context, Row settings);
}
