/*
 * Writes test results to PostgreSQL through one prepared NpgsqlCommand per output thread.
 * CreateWorkers turns the initializer's resolved name and the DatabaseColumnMappings into either
 * an INSERT with @-placeholders or a stored-procedure command. It types each parameter through
 * NpgsqlTypeMapper and hands the command to a PostgresOutputWorker, which sets the values for each
 * result. Complete disposes the commands after the run, and GetOpenConnection opens connections
 * from the data source's connection string.
 */
using System;
using System.Linq;
using OBVATO.Cat.Core.Exceptions;
using OBVATO.Cat.Core.Executors;
using OBVATO.Cat.Core.Logging;
using OBVATO.Cat.Core.Outputs.Utils;
using OBVATO.Cat.Core.Projects;
using Npgsql;
using Serilog;

namespace OBVATO.Cat.Core.Outputs.Postgres.v1;

public class PostgresOutput : DatabaseOutput
{
    public PostgresOutput(DataSourceDefinition dataSource, DatabaseOutputType databaseOutputType, string tableOrProcedureName, ILogger logger, PostgresOutputDatabaseObjectInitializer postgresOutputDatabaseObjectInitializer)
        : base(dataSource, databaseOutputType, tableOrProcedureName, logger, postgresOutputDatabaseObjectInitializer)
    {
    }

    public override void Complete(TestExecutionSummary summary)
    {
        foreach (var outputWorker in OutputWorkers)
        {
            ((NpgsqlCommand)(outputWorker.Command ??
                             throw new Exception("Command cannot be null here.")))
                .Dispose();
        }
    }

    public override void CreateWorkers(int numberOfThreads, string projectName)
    {
        var qualifiedName =
            $"\"{initializer.DatabaseObjectName.SchemaName}\".\"{initializer.DatabaseObjectName.ObjectName}\"";
        // With a catalog the name becomes three-part, "db"."schema"."object"; PostgreSQL accepts
        // that only when db is the database the connection is using.
        if (initializer.DatabaseObjectName.CatalogName != null)
        {
            qualifiedName = $"\"{initializer.DatabaseObjectName.CatalogName}\"." + qualifiedName;
        }

        for (var threadNumber = 0; threadNumber < numberOfThreads; threadNumber++)
        {
            var cmd = new NpgsqlCommand();
            if (databaseOutputType == DatabaseOutputType.Table)
            {
                // Identifiers keep spaces and case inside quotes, while placeholders drop spaces:
                // mapping "Test Name" gives "Test Name" in the column list and @TestName in
                // VALUES.
                cmd.CommandText =
                    $@"
                INSERT INTO {qualifiedName}
                (
                    {string.Join
                        (",", DatabaseColumnMappings.Select(m => { return "\"" + m.TargetColumnOrParameter.Name + "\""; }))}
                )
                VALUES
                    (
                        {string.Join(",", DatabaseColumnMappings.Select(m
                            => { return "@" + m.TargetColumnOrParameter.Name.Replace(" ", ""); }))}
                    );
            ";
            }
            else if (databaseOutputType == DatabaseOutputType.StoredProcedure)
            {
                // The command text is only the qualified name; with CommandType.StoredProcedure,
                // Npgsql composes the actual call from it and the parameter collection.
                cmd.CommandText = qualifiedName;
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
            }
            else
            {
                throw CatException.Safe("Unknown Postgres output type. Only 'Table' and 'StoredProcedure'  are supported.");
            }

            // Names carry "@" and lose spaces, so they equal both the INSERT placeholders and the
            // keys PostgresOutputWorker.SaveResult looks up. An unrecognised DataType gives
            // NpgsqlDbType.Unknown rather than an error.
            cmd.Parameters
                .AddRange(DatabaseColumnMappings
                    .Select(m =>
                        new NpgsqlParameter
                        {
                            ParameterName = "@" + m.TargetColumnOrParameter.Name.Replace(" ", ""),
                            NpgsqlDbType = NpgsqlTypeMapper.GetNpgsqlTypeFromPostgresType(m.TargetColumnOrParameter.DataType)
                        })
                    .ToArray());
            // Thread numbers run from 0 to numberOfThreads - 1; zero threads leaves OutputWorkers
            // unchanged.
            var worker = new PostgresOutputWorker(threadNumber, DataSource.Name, projectName, DatabaseColumnMappings, logger)
            {
                Command = cmd
            };
            OutputWorkers.Add(worker);
        }
    }

    protected override object GetOpenConnection()
    {
        var message =
            $"The data source '{DataSource.Name}' does not have defined connection string.";
        var shortMessage = "The data source does not have a defined connection string.";
        // Throws CatException before any connect attempt when the connection string is null;
        // otherwise the connection is returned open for the caller to own.
        var connection = new NpgsqlConnection(DataSource.ConnectionString ??
                                              throw new CatException(message, shortMessage));
        connection.Open();
        return connection;
    }
}
