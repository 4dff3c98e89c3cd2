/*
 * Ensures that a PL/pgSQL procedure exists which stores one test result by inserting its 27
 * arguments into "public"."cat_test_result". The connection first moves to the target catalog if
 * it names another database, and to_regproc checks whether the procedure already exists. If
 * needed, the result table is created through PostgresOutputTableCreator, and only then does
 * CREATE PROCEDURE run, after which the earlier database is restored.
 */
using System;
using OBVATO.Cat.Core.Logging;
using OBVATO.Cat.Core.Outputs.Utils;
using Npgsql;
using Serilog;

namespace OBVATO.Cat.Core.Outputs.Postgres.v1;

public class PostgresOutputProcedureCreator : OutputProcedureCreator
{
    private readonly ILogger logger;
    private readonly PostgresOutputTableCreator postgresOutputTableCreator;

    public PostgresOutputProcedureCreator(ILogger logger, PostgresOutputTableCreator postgresOutputTableCreator)
    {
        this.logger = logger;
        this.postgresOutputTableCreator = postgresOutputTableCreator;
    }

    /// <summary>
    /// Requires a connection and non-blank schema and object names; the catalog may be blank, in
    /// which case the connection's current database is used.
    /// </summary>
    public override void CreateDefaultProcedureIfNotExists(object openConnection, DatabaseObjectName databaseObjectName)
    {
        ArgumentNullException.ThrowIfNull(openConnection);
        ArgumentNullException.ThrowIfNull(databaseObjectName);
        ArgumentException.ThrowIfNullOrWhiteSpace(databaseObjectName.SchemaName);
        ArgumentException.ThrowIfNullOrWhiteSpace(databaseObjectName.ObjectName);

        logger.Verbose($"Going to create a procedure: {databaseObjectName}");

        var connection = (NpgsqlConnection)openConnection;
        string? prevDatabase = null;
        // ChangeDatabase switches the open connection, so everything below, the existence check
        // included, runs in the target database; prevDatabase stays null when no switch happens.
        if (!string.IsNullOrWhiteSpace(databaseObjectName.CatalogName)
            && connection.Database != databaseObjectName.CatalogName)
        {
            prevDatabase = connection.Database;
            connection.ChangeDatabase(databaseObjectName.CatalogName!);
        }

        var qualifiedName =
            $"\"{databaseObjectName.SchemaName}\".\"{databaseObjectName.ObjectName}\"";

        using (var cmd = connection.CreateCommand())
        {
            // to_regproc yields NULL instead of raising an error when no matching routine exists,
            // so the scalar comes back false. The quoted name sits inside a SQL string literal,
            // e.g. to_regproc('"app"."save_result"').
            cmd.CommandText = $"SELECT to_regproc('{qualifiedName}') IS NOT NULL";
            var existenceOfProcedure = (bool?)cmd.ExecuteScalar();
            if (existenceOfProcedure == true)
            {
                logger.Verbose($"Procedure '{qualifiedName} for PostgresOutput already exists.");
                return;
            }
        }

        logger.Information(
            $"Procedure '{qualifiedName}' for storing results of tests does not exist yet. CAT will attempt to create it.");

        // The table is always public.cat_test_result in the database the connection is now on,
        // whatever schema the procedure goes into, because the procedure body inserts into exactly
        // that table.
        this.postgresOutputTableCreator.CreateDefaultTableIfNotExists(connection,
            new DatabaseObjectName("public.cat_test_result", connection.Database, "public", "cat_test_result",
                2));

            // Doubled quotes in the verbatim string become quoted identifiers such as "order" and
            // "key". The argument order here fixes the positions in which callers must pass
            // values.
            string createProcedureSql =
                $@"create procedure {qualifiedName}
(
    c_execution_guid UUID,
    c_project VARCHAR(200),
    c_full_name VARCHAR(700),
    c_test_result VARCHAR(30),
    c_started_on TIMESTAMP,
    c_finished_on TIMESTAMP,
    c_raw_message TEXT,
    c_exception TEXT,
    c_description TEXT,
    c_first_data_source VARCHAR(200),
    c_first_query TEXT,
    c_second_data_source VARCHAR(200),
    c_second_query TEXT,
    c_expectation VARCHAR(50),
    c_key VARCHAR(200),
    c_metadata VARCHAR(300),
    c_tags VARCHAR(1000),
    c_suite VARCHAR(200),
    c_test_case VARCHAR(200),
    c_order INT,
    c_name VARCHAR(300),
    c_timeout INT,
    c_maximum_errors_logged INT,
    c_thread_number INT,
    c_message TEXT,
    c_number_of_errors INT,
    c_log_number_of_errors BOOLEAN
)
language plpgsql
as 
$$
begin
    insert into ""public"".""cat_test_result""
    (
        execution_guid, project, full_name, test_result, started_on, finished_on, raw_message, exception, description,
        first_data_source, first_query, second_data_source, second_query, expectation, 
        ""key"", ""metadata"", tags, suite, test_case, ""order"", ""name"",
        ""timeout"", maximum_errors_logged, thread_number, ""message"", number_of_errors, log_number_of_errors
    )
    values (
        c_execution_guid, c_project, c_full_name, c_test_result, c_started_on, c_finished_on, c_raw_message, c_exception, c_description,
        c_first_data_source, c_first_query, c_second_data_source, c_second_query, c_expectation, 
        c_key, c_metadata, c_tags, c_suite, c_test_case, c_order, c_name,
        c_timeout, c_maximum_errors_logged, c_thread_number, c_message, c_number_of_errors, c_log_number_of_errors
    );
end
$$;";


        // The CREATE runs on the same connection with no explicit transaction around it.
        using var cmd2 = connection.CreateCommand();

        cmd2.CommandText = createProcedureSql;
        cmd2.ExecuteNonQuery();

        // Returns the connection to the database it was on when the method was entered.
        if (prevDatabase != null)
        {
            connection.ChangeDatabase(prevDatabase);
        }
    }
}
