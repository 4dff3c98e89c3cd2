/*
 * Creates the DuckDB output's default results table on a connection the output has already opened.
 * It builds quoted, qualified names for the table and for a sequence named after it. It counts
 * matching rows in information_schema.tables, but only to choose the log message. It then always
 * runs one batch that creates the sequence and the table if they are missing, so repeated calls
 * change nothing that already exists. Engine errors from that batch go through
 * DuckDBOutputErrors.Wrap, which uses DataSourceName only for its message.
 */
using System.Buffers;
using OBVATO.Cat.Core;
using OBVATO.Cat.Core.Exceptions;
using OBVATO.Cat.Core.Outputs.Utils;
using Serilog;
using DuckDB.NET.Data;

namespace OBVATO.Cat.Core.Outputs.DuckDB.v1;

/// <summary>
/// Creates the output's target table, with the built-in definition, if it does not exist -
/// the same statement each time, over the connection the output opened.
///
/// <para>The definition has an identity column, and DuckDB has no IDENTITY, so a sequence
/// is created first and the table's test_result_id defaults from it.</para>
/// </summary>
public class DuckDBOutputTableCreator : OutputTableCreator
{
    private readonly ILogger logger;

    public DuckDBOutputTableCreator(ILogger logger)
    {
        this.logger = logger;
        // Starts empty; the DuckDBOutputDatabaseObjectInitializer.DataSourceName setter overwrites
        // it when DuckDBOutput opens its set-up connection.
        DataSourceName = "";
    }

    /// <summary>The data source's name, for error messages.</summary>
    public string DataSourceName { get; set; }

    /// <inheritdoc/>
    public override void CreateDefaultTableIfNotExists(object openConnection, DatabaseObjectName databaseObjectName)
    {
        // The schema must already be resolved; the null-forgiving use of SchemaName below relies
        // on this check.
        ArgumentException.ThrowIfNullOrWhiteSpace(databaseObjectName.SchemaName);
        ArgumentException.ThrowIfNullOrWhiteSpace(databaseObjectName.ObjectName);

        logger.Verbose($"Going to create a table: {databaseObjectName}");

        var connection = (DuckDBConnection)openConnection;
        // The catalog prefix is added only when a catalog is given. For example, with no catalog,
        // schema main and object results, the table is "main"."results" and the sequence is
        // "main"."results_seq".
        var catalogPrefix = databaseObjectName.CatalogName == null ? "" : (Quote(databaseObjectName.CatalogName) + ".");
        var schema = Quote(databaseObjectName.SchemaName!);
        var qualifiedName = catalogPrefix + schema + "." + Quote(databaseObjectName.ObjectName);
        // The sequence sits in the same catalog and schema as the table and takes the table's name
        // plus _seq, so each output table has its own sequence.
        var qualifiedSequenceName = catalogPrefix + schema + "." + Quote(databaseObjectName.ObjectName + "_seq");

        using (var checkCommand = connection.CreateCommand())
        {
            // The catalog parameter is added before the two shared ones because placeholders are
            // positional: table_catalog comes first in the second query.
            if (databaseObjectName.CatalogName == null)
            {
                checkCommand.CommandText = @"SELECT count(*) FROM information_schema.tables WHERE table_schema = ? AND table_name = ?";
            }
            else
            {
                checkCommand.CommandText = @"SELECT count(*) FROM information_schema.tables WHERE table_catalog = ? AND table_schema = ? AND table_name = ?";
                checkCommand.Parameters.Add(new DuckDBParameter(databaseObjectName.CatalogName));
            }

            checkCommand.Parameters.Add(new DuckDBParameter(databaseObjectName.SchemaName));
            checkCommand.Parameters.Add(new DuckDBParameter(databaseObjectName.ObjectName));

            // The count only picks between a Verbose and an Information message; the create batch
            // below runs in both cases. Convert.ToInt64 accepts whichever integer type the
            // provider returns.
            if (Convert.ToInt64(checkCommand.ExecuteScalar()) > 0)
            {
                logger.Verbose($"Table '{qualifiedName}' for DuckDBOutput already exists.");
            }
            else
            {
                logger.Information($"Table '{qualifiedName}' for storing results of tests does not exist yet. CAT will attempt to create it.");
            }
        }

        // sequence first, then the table that defaults from it; both only if they do not exist.
        using var command = connection.CreateCommand();
        // The sequence must come first because the table's test_result_id default calls nextval on
        // it. The quoted sequence name is also placed inside a SQL string literal, so its single
        // quotes are doubled on top of the identifier quoting.
        command.CommandText = $"CREATE SEQUENCE IF NOT EXISTS {qualifiedSequenceName};\n" +
                              $"CREATE TABLE IF NOT EXISTS {qualifiedName}\n" +
                              $"(\n" +
                              $"    \"test_result_id\" INTEGER PRIMARY KEY DEFAULT nextval('{qualifiedSequenceName.Replace("'", "''")}'),\n" +
                              $"    \"execution_guid\" UUID NOT NULL,\n" +
                              $"    \"project\" VARCHAR NOT NULL,\n" +
                              $"    \"full_name\" VARCHAR NOT NULL,\n" +
                              $"    \"test_result\" VARCHAR NOT NULL,\n" +
                              $"    \"started_on\" TIMESTAMP NOT NULL,\n" +
                              $"    \"finished_on\" TIMESTAMP NOT NULL,\n" +
                              $"    \"raw_message\" VARCHAR,\n" +
                              $"    \"exception\" VARCHAR,\n" +
                              $"    \"description\" VARCHAR,\n" +
                              $"    \"first_data_source\" VARCHAR NOT NULL,\n" +
                              $"    \"first_query\" VARCHAR NOT NULL,\n" +
                              $"    \"second_data_source\" VARCHAR,\n" +
                              $"    \"second_query\" VARCHAR,\n" +
                              $"    \"expectation\" VARCHAR NOT NULL,\n" +
                              $"    \"key\" VARCHAR,\n" +
                              $"    \"metadata\" VARCHAR,\n" +
                              $"    \"tags\" VARCHAR,\n" +
                              $"    \"suite\" VARCHAR,\n" +
                              $"    \"test_case\" VARCHAR,\n" +
                              $"    \"order\" INTEGER,\n" +
                              $"    \"name\" VARCHAR,\n" +
                              $"    \"timeout\" INTEGER,\n" +
                              $"    \"maximum_errors_logged\" INTEGER,\n" +
                              $"    \"thread_number\" INTEGER NOT NULL,\n" +
                              $"    \"message\" VARCHAR,\n" +
                              $"    \"number_of_errors\" INTEGER,\n" +
                              $"    \"log_number_of_errors\" BOOLEAN\n" +
                              $");";
        try
        {
            command.ExecuteNonQuery();
        }
        catch (DuckDBException ex)
        {
            // Wrap turns a read-only database error into a CatException that names the data
            // source; any other DuckDBException is thrown as it is.
            throw DuckDBOutputErrors.Wrap(ex, DataSourceName);
        }
    }

    // Double-quotes an identifier; a quote inside it doubles, so the name stays one identifier.
    private static string Quote(string identifier)
    {
        // For example, a"b becomes "a""b".
        return "\"" + identifier.Replace("\"", "\"\"") + "\"";
    }
}
