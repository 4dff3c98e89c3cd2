using System.Buffers;
using OBVATO.Cat.Core;
using OBVATO.Cat.Core.Exceptions;
using OBVATO.Cat.Core.Executors;
using OBVATO.Cat.Core.Outputs.Utils;
using OBVATO.Cat.Core.Projects;
using Serilog;
using DuckDB.NET.Data;

namespace OBVATO.Cat.Core.Outputs.DuckDB.v1;

/// <summary>
/// Writes test results into a DuckDB table named by the output. It is a plain
/// database output: <see cref="CreateWorkers"/> opens one connection per worker thread on
/// the connection string of the data source the output names. The table is created there if
/// it does not exist yet, from the built-in definition (see
/// <see cref="DuckDBOutputDatabaseObjectInitializer"/>), together with a sequence that feeds
/// the test_result_id default.
///
/// <para>It writes into a TABLE only - DuckDB has no stored procedures, so Procedure: is
/// refused (see <see cref="DuckDBOutputProcedureCreator"/>); name a table instead.</para>
/// </summary>
public class DuckDBOutput : DatabaseOutput
{
    // The connection the defaults are created on; closed in Release().
    private DuckDBConnection? setUpConnection;

    /// <summary>
    /// Takes the shared initializer so that GetOpenConnection can hand it the data source's name
    /// before the creators run.
    /// </summary>
    public DuckDBOutput(DataSourceDefinition dataSource, DatabaseOutputType databaseOutputType, string tableOrProcedureName, ILogger logger, DuckDBOutputDatabaseObjectInitializer duckDBOutputDatabaseObjectInitializer)
        : base(dataSource, databaseOutputType, tableOrProcedureName, logger, duckDBOutputDatabaseObjectInitializer)
    {
    }

    /// <summary>
    /// Returns the set-up connection the base class creates defaults on; it is kept in
    /// setUpConnection so CreateWorkers or Release can close it later.
    /// </summary>
    protected override object GetOpenConnection()
    {
        ((DuckDBOutputDatabaseObjectInitializer)initializer).DataSourceName = DataSource.Name;
        // A missing connection string fails here with a CatException rather than inside
        // DuckDB.NET.
        var connection = new DuckDBConnection(DataSource.ConnectionString
            ?? throw new CatException($"The data source '{DataSource.Name}' does not have defined connection string.", $"The data source does not have a defined connection string."));
        try
        {
            connection.Open();
        }
        catch
        {
            // A connection that failed to open is disposed here, since it was never stored in
            // setUpConnection.
            connection.Dispose();
            throw;
        }
        setUpConnection = connection;
        return connection;
    }

    /// <inheritdoc/>
    public override void CreateWorkers(int numberOfThreads, string projectName)
    {
        var databaseObjectName = initializer.DatabaseObjectName;
        // The catalog part is left out when CatalogName is null, so the insert resolves against
        // the connection's default catalog.
        var qualified = (databaseObjectName.CatalogName == null ? "" : (Quote(databaseObjectName.CatalogName) + ".")) + Quote(databaseObjectName.SchemaName!) + "." + Quote(databaseObjectName.ObjectName);
        var columnList = string.Join(", ", DatabaseColumnMappings.Select(m => Quote(m.TargetColumnOrParameter.Name)));
        // One "?" per mapping, in mapping order; the workers fill their parameters by that same
        // index.
        var valuePlaceholderList = string.Join(", ", DatabaseColumnMappings.Select(_ => "?"));
        var insertCommandText = $"INSERT INTO {qualified} ({columnList}) VALUES ({valuePlaceholderList})";

        try
        {
            for (var i = 0; i < numberOfThreads; i++)
            {
                var worker = new DuckDBOutputWorker(i, DataSource.Name, projectName, DatabaseColumnMappings, insertCommandText, logger);
                // Added before Open, so a worker whose Open throws is still released by the catch
                // below.
                OutputWorkers.Add(worker);
                worker.Open(DataSource.ConnectionString);
            }
        }
        catch
        {
            foreach (var worker in OutputWorkers)
            {
                worker.Release();
            }
            throw;
        }
        finally
        {
            // The set-up connection is closed whether the workers opened or not.
            setUpConnection?.Dispose();
            setUpConnection = null;
        }
    }

    /// <inheritdoc/>
    public override void Release()
    {
        foreach (var outputWorker in OutputWorkers)
        {
            outputWorker.Release();
        }

        setUpConnection?.Dispose();
        setUpConnection = null;
    }

    /// <inheritdoc/>
    public override void Complete(TestExecutionSummary summary)
    {
        // Completion only closes connections; each insert has already been executed by the time it
        // returns.
        Release();
    }

    // "users" becomes "\"users\""; with a quote inside it stays one identifier.
    private static string Quote(string identifier)
    {
        // "my"table" becomes "my""table" inside outer quotes.
        return "\"" + identifier.Replace("\"", "\"\"") + "\"";
    }
}
