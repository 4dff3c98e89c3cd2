using System.Data;
using OBVATO.Cat.Core.Executors;
using OBVATO.Cat.Core.Executors.Initializers;
using OBVATO.Cat.Core.Projects;
using Serilog;

namespace OBVATO.Cat.Core.Providers;

/// <summary>
/// Runs one query on a data source of the project and gives back its rows. The data source is
/// prepared as a test thread prepares it (a Csv@2 or Excel@2 source, and every other one of them the
/// query names, is loaded into an in-memory DuckDB); a failure of the query comes back in
/// <see cref="CommandResult.Exception"/> with the rows read until then.
/// </summary>
public class CommandExecutor : ICommandExecutor
{
    private readonly IProviderFactory providerFactory;
    private readonly IDataSourceInitializerProvider dataSourceInitializerProvider;
    private readonly ILogger logger;

    public CommandExecutor(IProviderFactory providerFactory, IDataSourceInitializerProvider dataSourceInitializerProvider, ILogger logger)
    {
        this.providerFactory = providerFactory;
        this.dataSourceInitializerProvider = dataSourceInitializerProvider;
        this.logger = logger;
    }

    public CommandResult InvokeCommand(string query, DataSourceDefinition dataSource, IEnumerable<DataSourceDefinition> allDataSources)
    {
        string context = $"Invoking a command on data source '{dataSource.Name}'.";
        var data = new DataTable("Result");
        var messages = new List<CommandMessage>();
        Exception? exception = null;

        IReadOnlyList<DataSourceDefinition> preparedSources = DuckDbSourceSelector.Select(dataSource, allDataSources, query);
        var connectionManager = new ConnectionManager(logger);
        var initializer = new DataSourceInitializer(dataSourceInitializerProvider);
        Provider? provider = null;

        try
        {
            initializer.InitializeProviders(connectionManager, preparedSources);

            var settings = new Row(context);
            foreach (var setting in dataSource.Settings)
            {
                settings[setting.Key] = setting.Value;
            }

            settings.SetValue(CatSynonym.Query, query);

            provider = providerFactory.GetProvider(dataSource.ProviderTypeAndVersion, context, settings, dataSource.Name, connectionManager, ConnectionSlot.FirstQuery);
            provider.Initialize();

            foreach (Column column in provider.Columns)
            {
                data.Columns.Add(UniqueColumnName(data, column.ColumnName), Nullable.GetUnderlyingType(column.Type) ?? column.Type);
            }

            while (provider.Read())
            {
                data.Rows.Add(provider.CurrentData!.Select(v => v ?? DBNull.Value).ToArray());
            }

            messages.Add(new CommandMessage(DateTime.Now, $"The command returned {data.Rows.Count} rows."));
            logger.Information("{context} - the command returned {rows} rows.", context, data.Rows.Count);
        }
        catch (Exception ex)
        {
            logger.Warning(ex, "{context} - the command failed: {message}", context, ex.Message);
            messages.Add(new CommandMessage(DateTime.Now, Provider.MessageChain(ex)));
            exception = ex;
        }
        finally
        {
            try
            {
                provider?.Destroy();
                initializer.FinalizeProviders(connectionManager, preparedSources);

                // The DuckDB initializer leaves its in-memory database open; it lives only for this
                // command.
                (connectionManager.GetPerThreadConnection("DuckDB") as IDisposable)?.Dispose();
            }
            catch (Exception ex)
            {
                logger.Warning(ex, "{context} - failed to release the connections of the command.", context);
            }
        }

        return new CommandResult(data, messages, exception!);
    }

    /// <summary>
    /// A query may return one name twice; the repeat gets a number, as "Name (2)".
    /// </summary>
    private static string UniqueColumnName(DataTable table, string name)
    {
        string unique = name;
        for (int i = 2; table.Columns.Contains(unique); i++)
        {
            unique = $"{name} ({i})";
        }

        return unique;
    }
}
