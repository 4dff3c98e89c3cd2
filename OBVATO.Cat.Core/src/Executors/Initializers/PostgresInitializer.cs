/*
 * Opens and closes the per-thread PostgreSQL connections, through Npgsql, for each data source
 * whose provider maps to this initializer. InitializeDataSources builds three connections per
 * source, each tagged with its own Application Name, then opens them and registers them in the
 * connection manager under the source name and a slot. FinalizeDataSources looks them up again by
 * the same name and slot and closes them. The connection manager is the only state shared between
 * the two calls, and the provider-wide hooks do nothing.
 */
namespace OBVATO.Cat.Core.Executors.Initializers;

using OBVATO.Cat.Core.Projects;
using Npgsql;
using Serilog;

public class PostgresInitializer(ILogger logger) : AbstractDatasourceInitializer(logger)
{
    /// <summary>
    /// Only sources mapped to this class are handled, so a mixed list of sources from several
    /// providers can be passed to every initializer.
    /// </summary>
    public override void FinalizeDataSources(IConnectionManager connectionManager, IEnumerable<DataSourceDefinition> dataSources)
    {
        foreach (var dataSource in dataSources)
        {
            var initializerType = ProviderInitializerMapper.GetInitializerForProvider(dataSource.ProviderTypeAndVersion);
            if (initializerType != this.GetType())
                continue;

            // A missing slot and an object that is not an NpgsqlConnection both come back as null
            // from the as cast. Either case only logs a warning, so the other slots are still
            // closed.
            var connectionNumber1 = connectionManager.GetPerThreadAndDataSourceConnection(dataSource.Name, ConnectionSlot.FirstQuery) as NpgsqlConnection;
            if (connectionNumber1 is null)
            {
                logger.Warning($"The first connection is already null for thead {threadNumber}, cannot close it.");
            }
            else
            {
                connectionNumber1?.Close();
                connectionNumber1?.Dispose();
            }

            var connectionNumber2 = connectionManager.GetPerThreadAndDataSourceConnection(dataSource.Name, ConnectionSlot.SecondQuery) as NpgsqlConnection;
            if (connectionNumber2 is null)
            {
                logger.Warning($"The second connection is already null for thread {threadNumber}, cannot close it.");
            }
            else
            {
                connectionNumber2?.Close();
                connectionNumber2?.Dispose();
            }

            var connectionNumber3 = connectionManager.GetPerThreadAndDataSourceConnection(dataSource.Name, ConnectionSlot.Output) as NpgsqlConnection;
            if (connectionNumber3 is null)
            {
                logger.Warning($"The output connection is already null for thread {threadNumber}, cannot close it.");
            }
            else
            {
                connectionNumber3?.Close();
                connectionNumber3?.Dispose();
            }
        }
    }

    public override void FinalizeProvider(IConnectionManager connectionManager)
    {
    }

    /// <summary>
    /// Each connection is registered only after it opens. If a later Open throws, the connections
    /// already registered stay reachable for FinalizeDataSources, and the failing one is never
    /// registered.
    /// </summary>
    public override void InitializeDataSources(IConnectionManager connectionManager, IEnumerable<DataSourceDefinition> dataSources)
    {
        foreach (var dataSource in dataSources)
        {
            var initializerType = ProviderInitializerMapper.GetInitializerForProvider(dataSource.ProviderTypeAndVersion);
            if (initializerType != this.GetType())
                continue;

            string baseConnectionString = dataSource.Settings.GetRequiredValue<string>(CatSynonym.ConnectionString);
            // Application Name is a standard Npgsql keyword, so each slot shows up separately on
            // the server. For thread 3, the first slot gets ";Application
            // Name=CAT_thread_3_first_query" appended to the base string.
            var connectionString1 = baseConnectionString + $";Application Name=CAT_thread_{threadNumber}_first_query";
            var connectionString2 = baseConnectionString + $";Application Name=CAT_thread_{threadNumber}_second_query";
            var connectionString3 = baseConnectionString + $";Application Name=CAT_thread_{threadNumber}_output";

            var conn1 = new NpgsqlConnection(connectionString1);
            var conn2 = new NpgsqlConnection(connectionString2);
            var conn3 = new NpgsqlConnection(connectionString3);

            logger.Debug("Data source {dataSourceName}: - opening first prepared PostgreSQL connection. Hash: {hash}.", dataSource.Name, conn1.GetHashCode());
            this.OpenConnection(conn1, dataSource.Name, threadNumber, ConnectionSlot.FirstQuery);
            connectionManager.AddPerThreadAndDataSourceConnection(dataSource.Name, ConnectionSlot.FirstQuery, conn1);

            logger.Debug("Data source {dataSourceName}: - opening second prepared PostgreSQL connection. Hash: {hash}.", dataSource.Name, conn2.GetHashCode());
            this.OpenConnection(conn2, dataSource.Name, threadNumber, ConnectionSlot.SecondQuery);
            connectionManager.AddPerThreadAndDataSourceConnection(dataSource.Name, ConnectionSlot.SecondQuery, conn2);

            logger.Debug("Data source {dataSourceName}: - opening third prepared PostgreSQL connection. Hash: {hash}.", dataSource.Name, conn3.GetHashCode());
            this.OpenConnection(conn3, dataSource.Name, threadNumber, ConnectionSlot.Output);
            connectionManager.AddPerThreadAndDataSourceConnection(dataSource.Name, ConnectionSlot.Output, conn3);
        }
    }

    /// <summary>
    /// Logs the failure at Fatal level with source, thread and slot, then rethrows with the
    /// original stack trace, which stops the loop in InitializeDataSources.
    /// </summary>
    private void OpenConnection(NpgsqlConnection connection, string dataSourceName, int threadNumber, ConnectionSlot connectionSlot)
    {
        try
        {
            connection.Open();
        }
        catch (Exception ex)
        {
            logger.Fatal(ex, "Failed to open prepared connection for data source {dataSourceName}, thread {threadNumber}, slot {slot}.", dataSourceName, threadNumber, connectionSlot);
            throw;
        }
    }

    /// <summary>
    /// No provider-wide setup is needed, because all connections are per data source.
    /// </summary>
    public override void InitializeProvider(IConnectionManager connectionManager)
    {
    }
}
