/*
 * Opens two OLE DB connections per thread for each data source mapped to this initializer, one per
 * query slot, and registers them with the connection manager. It later closes and disposes them.
 * Initialization and teardown each scan the full list and keep only sources whose provider maps
 * back to this class. The provider-level hooks do nothing. The OleDb types tie it to Windows.
 */
using OBVATO.Cat.Core.Projects;
using Serilog;
using System.Data.Common;
using System.Data.OleDb;
using System.Runtime.Versioning;

namespace OBVATO.Cat.Core.Executors.Initializers;

[SupportedOSPlatform("windows")]
public class DaxInitializer : AbstractDatasourceInitializer
{
    public DaxInitializer(ILogger logger) : base(logger)
	{    }

    public override void FinalizeDataSources(IConnectionManager connectionManager, IEnumerable<DataSourceDefinition> dataSources)
    {
        foreach (var dataSource in dataSources)
        {
            if (ProviderInitializerMapper.GetInitializerForProvider(dataSource.ProviderTypeAndVersion) == GetType())
            {
                // The as-cast yields null both when nothing is registered for the slot and when
                // the stored object is not an OleDbConnection. Either way only a warning is
                // logged, and teardown continues with the second slot and the remaining sources.
                var firstConnection = connectionManager.GetPerThreadAndDataSourceConnection(dataSource.Name, ConnectionSlot.FirstQuery) as OleDbConnection;
                if (firstConnection == null)
                {
					logger.Warning($"The first connection is already null for thead {threadNumber}, cannot close it.");
					
                }
				else
				{
					firstConnection?.Close();
					firstConnection?.Dispose();
				}

				var secondConnection = connectionManager.GetPerThreadAndDataSourceConnection(dataSource.Name, ConnectionSlot.SecondQuery) as OleDbConnection;
                if (secondConnection == null)
                {
                    logger.Warning($"The second connection is already null for thread {threadNumber}, cannot close it.");
					
                }
                else
				{
					secondConnection?.Close();
                	secondConnection?.Dispose();
				}
            }
        }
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
                var connectionString = dataSource.Settings.GetRequiredValue<string>(CatSynonym.ConnectionString, true);

                // The application name tags each connection with its thread and slot, so thread 3
                // opens CAT_thread_3_first_query and CAT_thread_3_second_query from the same base
                // connection string.
                OleDbConnection firstConnection = new OleDbConnection(connectionString + $";Application Name=CAT_thread_{threadNumber}_first_query");
                OleDbConnection secondConnection = new OleDbConnection(connectionString + $";Application Name=CAT_thread_{threadNumber}_second_query");

                logger.Debug("Data source {dataSourceName}: - opening first prepared SQL server connection. Hash: {hash}.", dataSource.Name, firstConnection.GetHashCode());
                // Each is registered once open, so a failed second open leaves the first for the
                // finalizer to close.
                OpenConnection(firstConnection, dataSource.Name, threadNumber, ConnectionSlot.FirstQuery);
                connectionManager.AddPerThreadAndDataSourceConnection(dataSource.Name, ConnectionSlot.FirstQuery, firstConnection);
                logger.Debug("Data source {dataSourceName}: - opening second prepared SQL server connection. Hash: {hash}.", dataSource.Name, secondConnection.GetHashCode());
                OpenConnection(secondConnection, dataSource.Name, threadNumber, ConnectionSlot.SecondQuery);
                connectionManager.AddPerThreadAndDataSourceConnection(dataSource.Name, ConnectionSlot.SecondQuery, secondConnection);
            }
        }
    }

	/// <summary>
	/// Wraps Open so that a failure is logged as fatal with the data source, thread and slot. It is
	/// then rethrown with its original stack, which ends initialization of the remaining sources in
	/// the loop.
	/// </summary>
	void OpenConnection(OleDbConnection connection, string dataSourceName, int threadNumber, ConnectionSlot connectionSlot)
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
    /// Empty, like FinalizeProvider; all connection work happens per data source.
    /// </summary>
    public override void InitializeProvider(IConnectionManager connectionManager)
    {
        
    }

    
}
