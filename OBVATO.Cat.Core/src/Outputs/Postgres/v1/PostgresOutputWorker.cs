/*
 * Saves one test result per call by copying values from the test output into the parameters of the
 * command PostgresOutput prepared, then executing it once. The worker's Connection is attached to
 * the command on first use.
 */
using System;
using System.Collections.Generic;
using OBVATO.Cat.Core.Expectations;
using OBVATO.Cat.Core.Outputs.Utils;
using Npgsql;
using Serilog;

namespace OBVATO.Cat.Core.Outputs.Postgres.v1;

public class PostgresOutputWorker : OutputWorker
{
    private readonly IEnumerable<DatabaseColumnMapping> mappings;
    private readonly ILogger logger;
    public string ProjectName { get; }

    public PostgresOutputWorker(int threadNumber, string dataSourceName,
        string projectName, IEnumerable<DatabaseColumnMapping> mappings, ILogger logger)
        : base(threadNumber, dataSourceName)
    {
        ProjectName = projectName;
        this.mappings = mappings;
        this.logger = logger;
    }

    internal override void SaveResult(TestOutput testOutput)
    {
        var command = (NpgsqlCommand?)Command ?? throw new Exception("Command for saving output is not prepared.");
        // ??= sets the connection only while the command has none, so after the first save the
        // command keeps that connection even if Connection is later replaced.
        command.Connection ??= (NpgsqlConnection?)Connection ??
                               throw new Exception("Connection for saving output is not set.");

        logger.Debug("Going to save result to PostgreSQL database using connection with hash {hash}.",
            command.Connection.GetHashCode());

        foreach (var mapping in mappings)
        {
            var value = GetValueFromTestOutput(testOutput, mapping.CatName, ProjectName);
            // The key repeats the naming from CreateWorkers, "@" plus the name without spaces; a
            // mapping with no matching parameter makes the indexer throw.
            command.Parameters["@" + mapping.TargetColumnOrParameter.Name.Replace(" ", "")].Value = value;
        }

        command.ExecuteNonQuery();
    }
}
