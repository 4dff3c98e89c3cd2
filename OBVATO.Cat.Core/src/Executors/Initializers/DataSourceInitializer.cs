/*
 * Drives provider setup and teardown for one thread. The data sources' distinct provider strings
 * are mapped to initializer types, and each type gets a freshly resolved initializer carrying this
 * ThreadNumber.
 */
using OBVATO.Cat.Core.Projects;

namespace OBVATO.Cat.Core.Executors.Initializers;

public class DataSourceInitializer(IDataSourceInitializerProvider dataSourceInitializerProvider) : IDataSourceInitializer
{
    public int ThreadNumber { get; set; }

    private static IEnumerable<string> UsedProviders(IEnumerable<DataSourceDefinition> dataSources)
    {
        // Duplicates collapse, so ten sources sharing one provider string yield one entry; the
        // entries are sorted by the default string comparer.
        return dataSources.Select(ds => ds.ProviderTypeAndVersion).Distinct().OrderBy(ds => ds);

    }

    public void InitializeProviders(IConnectionManager connectionManager, IEnumerable<DataSourceDefinition> dataSources)
    {
        // Distinct over types means two provider versions mapped to the same initializer run it
        // once, and unmapped providers are skipped. Each initializer receives the whole list and
        // filters it itself.
        foreach (var initializerType in UsedProviders(dataSources).Where(up => ProviderInitializerMapper.GetInitializerForProvider(up) != null).Select(up => ProviderInitializerMapper.GetInitializerForProvider(up)).Distinct())
        {
            if (initializerType != null)
            {
                var initializer = dataSourceInitializerProvider.GetDataSourceInitializer(initializerType);
                initializer.ThreadNumber = ThreadNumber;

                initializer.InitializeProvider(connectionManager);
                initializer.InitializeDataSources(connectionManager, dataSources);
            }
        }
    }

    public void FinalizeProviders(IConnectionManager connectionManager, IEnumerable<DataSourceDefinition> dataSources)
    {
        foreach (var initializerType in UsedProviders(dataSources).Where(up => ProviderInitializerMapper.GetInitializerForProvider(up) != null).Select(up => ProviderInitializerMapper.GetInitializerForProvider(up)).Distinct())
        {
            if (initializerType != null)
            {
                var initializer = dataSourceInitializerProvider.GetDataSourceInitializer(initializerType);
                initializer.ThreadNumber = ThreadNumber;
                // Teardown calls only FinalizeDataSources. It passes the same list, so each
                // initializer finds the sources it set up.
                initializer.FinalizeDataSources(connectionManager, dataSources);
            }
        }
    }
}
