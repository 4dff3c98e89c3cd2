/*
 * Each worker owns its own DuckDB connection and one insert command, both built by Open.
 * SaveResult reuses that command for every row by overwriting its parameter values, and it throws
 * if Open has not run. Release disposes the command and the connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DuckDB.NET.Data;
using OBVATO.Cat.Core.Executors;
using OBVATO.Cat.Core.Expectations;
using OBVATO.Cat.Core.Outputs.Utils;
using Serilog;

namespace OBVATO.Cat.Core.Outputs.DuckDB.v1;

/// <summary>
/// One worker thread's connection, and the prepared insert it runs.
/// </summary>
public class DuckDBOutputWorker : OutputWorker
{
    private string insertCommandText;
    private ILogger logger;
    private readonly List<DatabaseColumnMapping> mappings;
    private DuckDBConnection? connection;
    private DuckDBCommand? command;

    public DuckDBOutputWorker(int threadNumber, string dataSourceName, string projectName, IEnumerable<DatabaseColumnMapping> mappings, string insertCommandText, ILogger logger)
        : base(threadNumber, dataSourceName)
    {
        this.insertCommandText = insertCommandText;
        this.logger = logger;
        // A list keeps index i aligned with parameter i and the i-th placeholder of
        // insertCommandText, which was built from the same mappings in the same order.
        this.mappings = mappings.ToList();
        ProjectName = projectName;
    }

    public string ProjectName { get; }


    internal void Open(string connectionString)
    {
        connection = new DuckDBConnection(connectionString);
        connection.Open();

        command = connection.CreateCommand();
        command.CommandText = insertCommandText;
        foreach (var _ in mappings)
        {
            // There is one positional parameter per mapping; its DBNull value is a placeholder
            // that is replaced for each row.
            command.Parameters.Add(new DuckDBParameter(DBNull.Value));
        }

        logger.Debug("Prepared a DuckDB output connection with hash {hash}.", connection.GetHashCode());
    }

    internal override void SaveResult(TestOutput testOutput)
    {
        if (command == null || connection == null)
        {
            throw new Exception("Connection for saving output is not set.");
        }

        for (var i = 0; i < mappings.Count; i++)
        {
            // Values are set by index, so mapping order must match the column list in the insert
            // text.
            command.Parameters[i].Value = GetValueFromTestOutput(testOutput, mappings[i].CatName, ProjectName);
        }

        try
        {
            command.ExecuteNonQuery();
        }
        catch (DuckDBException ex)
        {
            throw DuckDBOutputErrors.Wrap(ex, DataSourceName);
        }
    }

    internal override void Release()
    {
        command?.Dispose();
        // Clearing the fields makes a second Release do nothing; DuckDBOutput can release workers
        // both when CreateWorkers fails and in Release.
        command = null;

        connection?.Dispose();
        connection = null;
    }
}
