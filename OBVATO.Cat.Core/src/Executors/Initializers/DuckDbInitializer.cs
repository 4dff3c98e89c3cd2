/*
 * Registers the one connection held by the DuckDB loader under the per-thread key "DuckDB" and
 * under both query slots of each DuckDB data source, so both slots share a single connection. Each
 * data source is also handed to DuckDbSourceFiles.Load. The finalize hooks are empty, so nothing
 * is closed here.
 */
using DuckDB.NET.Data;
using OBVATO.Cat.Core.Projects;
using OBVATO.Cat.Core.Utils.FilePathResolver;
using Serilog;

namespace OBVATO.Cat.Core.Executors.Initializers;

public class DuckDbInitializer(ILogger logger, IDuckDBLoader duckDBLoader, IPathResolver pathResolver) : AbstractDatasourceInitializer(logger)
{
    private readonly IDuckDBLoader duckDBLoader = duckDBLoader;
	private readonly IPathResolver pathResolver = pathResolver;

    public override void FinalizeDataSources(IConnectionManager connectionManager, IEnumerable<DataSourceDefinition> dataSources)
    {
    }


    public override void FinalizeProvider(IConnectionManager connectionManager)
    {
    }

    public override void InitializeDataSources(IConnectionManager connectionManager, IEnumerable<DataSourceDefinition> dataSources)
    {
        foreach (var dataSource in dataSources)
        {
            if (ProviderInitializerMapper.GetInitializerForProvider(dataSource.ProviderTypeAndVersion) == GetType())
            {
                connectionManager.AddPerThreadAndDataSourceConnection(dataSource.Name, ConnectionSlot.FirstQuery, duckDBLoader.Connection);
                connectionManager.AddPerThreadAndDataSourceConnection(dataSource.Name, ConnectionSlot.SecondQuery, duckDBLoader.Connection);
            }
			// Load runs for each data source in the list, whichever provider it maps to.
			DuckDbSourceFiles.Load(dataSource, duckDBLoader, pathResolver, logger);
        }
    }

    public override void InitializeProvider(IConnectionManager connectionManager)
    {
        connectionManager.AddPerThreadConnection("DuckDB", duckDBLoader.Connection);
    }

    

}
