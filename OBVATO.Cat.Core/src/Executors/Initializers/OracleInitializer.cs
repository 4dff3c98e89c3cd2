/*
 * Opens and closes the per-thread Oracle connections for each data source whose provider maps to
 * this initializer. InitializeDataSources opens three connections per source, one for each slot
 * (FirstQuery, SecondQuery, Output), and registers each in the connection manager.
 * FinalizeDataSources later fetches them back from the manager by source name and slot and closes
 * them. The connection manager is the only state the two calls share, so finalizing relies on the
 * same source names used at initialization. The provider-wide hooks do nothing.
 */
namespace OBVATO.Cat.Core.Executors.Initializers;

using OBVATO.Cat.Core.Projects;
using Oracle.ManagedDataAccess.Client;
using Serilog;

public class OracleInitializer(ILogger logger) : AbstractDatasourceInitializer(logger)
{
    /// <summary>
    /// Sources of other providers can be in the same list. Each is skipped by comparing its mapped
    /// initializer type with this class, so only Oracle sources have their slots closed.
    /// </summary>
    public override void FinalizeDataSources(IConnectionManager connectionManager, IEnumerable<DataSourceDefinition> dataSources)
    {
        foreach (var dataSource in dataSources)
        {
            var initializerType = ProviderInitializerMapper.GetInitializerForProvider(dataSource.ProviderTypeAndVersion);
            if (initializerType != this.GetType())
                continue;

            // The as cast gives null both when no connection is registered for the slot and when
            // the registered object is not an OracleConnection. Either case only logs a warning,
            // so the remaining slots are still handled.
            var connectionNumber1 = connectionManager.GetPerThreadAndDataSourceConnection(dataSource.Name, ConnectionSlot.FirstQuery) as OracleConnection;
            if (connectionNumber1 is null)
            {
                logger.Warning($"The first connection is already null for thead {threadNumber}, cannot close it.");
            }
            else
            {
                connectionNumber1?.Close();
                connectionNumber1?.Dispose();
            }

            var connectionNumber2 = connectionManager.GetPerThreadAndDataSourceConnection(dataSource.Name, ConnectionSlot.SecondQuery) as OracleConnection;
            if (connectionNumber2 is null)
            {
                logger.Warning($"The second connection is already null for thread {threadNumber}, cannot close it.");
            }
            else
            {
                connectionNumber2?.Close();
                connectionNumber2?.Dispose();
            }

            var connectionNumber3 = connectionManager.GetPerThreadAndDataSourceConnection(dataSource.Name, ConnectionSlot.Output) as OracleConnection;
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

    /// <summary>
    /// No state is held across data sources, so there is no provider-level cleanup; all closing
    /// happens per source in FinalizeDataSources.
    /// </summary>
    public override void FinalizeProvider(IConnectionManager connectionManager)
    {
    }

    /// <summary>
    /// Opens three connections per Oracle source from one connection string, one per slot. Each
    /// connection is registered once open, so if a later one fails to open, the finalizer still
    /// closes the earlier ones.
    /// </summary>
    public override void InitializeDataSources(IConnectionManager connectionManager, IEnumerable<DataSourceDefinition> dataSources)
    {
        foreach (var dataSource in dataSources)
        {
            var initializerType = ProviderInitializerMapper.GetInitializerForProvider(dataSource.ProviderTypeAndVersion);
            if (initializerType != this.GetType())
                continue;

            // All three slots are built from this one connection string, so they reach the same
            // database through separate connection objects.
            string connectionString = dataSource.Settings.GetRequiredValue<string>(CatSynonym.ConnectionString);

            var conn1 = new OracleConnection(connectionString);
            var conn2 = new OracleConnection(connectionString);
            var conn3 = new OracleConnection(connectionString);

            logger.Debug("Data source {dataSourceName}: - opening first prepared ORACLE connection. Hash: {hash}.", dataSource.Name, conn1.GetHashCode());
            this.OpenConnection(conn1, dataSource.Name, threadNumber, ConnectionSlot.FirstQuery);
            connectionManager.AddPerThreadAndDataSourceConnection(dataSource.Name, ConnectionSlot.FirstQuery, conn1);

            logger.Debug("Data source {dataSourceName}: - opening second prepared ORACLE connection. Hash: {hash}.", dataSource.Name, conn2.GetHashCode());
            this.OpenConnection(conn2, dataSource.Name, threadNumber, ConnectionSlot.SecondQuery);
            connectionManager.AddPerThreadAndDataSourceConnection(dataSource.Name, ConnectionSlot.SecondQuery, conn2);

            logger.Debug("Data source {dataSourceName}: - opening third prepared ORACLE connection. Hash: {hash}.", dataSource.Name, conn3.GetHashCode());
            this.OpenConnection(conn3, dataSource.Name, threadNumber, ConnectionSlot.Output);
            connectionManager.AddPerThreadAndDataSourceConnection(dataSource.Name, ConnectionSlot.Output, conn3);
        }
    }

    /// <summary>
    /// Wraps Open so that a failure is logged with the source name, thread and slot before it is
    /// rethrown. The bare throw keeps the original exception and stack trace, so the caller's loop
    /// stops at the failing connection and later sources are not opened.
    /// </summary>
    private void OpenConnection(OracleConnection connection, string dataSourceName, int threadNumber, ConnectionSlot connectionSlot)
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
    /// No provider-wide setup is needed, because connections are opened per data source.
    /// </summary>
    public override void InitializeProvider(IConnectionManager connectionManager)
    {
    }
}
