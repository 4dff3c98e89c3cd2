/*
 * Writes test results to Oracle through one prepared OracleCommand per output thread.
 * CreateWorkers builds each command from the initializer's resolved schema and object name and
 * from DatabaseColumnMappings. The command is either a positional INSERT or a named-bind call to
 * SAVE_TEST_RESULT, and it goes to a new OracleOutputWorker. Complete disposes every worker's
 * command after the run. GetOpenConnection supplies opened connections from the data source's
 * connection string.
 */
using System;
using System.Linq;
using System.Text;
using Oracle.ManagedDataAccess.Client;
using OBVATO.Cat.Core.Exceptions;
using OBVATO.Cat.Core.Executors;
using OBVATO.Cat.Core.Logging;
using OBVATO.Cat.Core.Outputs.Utils;
using OBVATO.Cat.Core.Projects;
using Serilog;

namespace OBVATO.Cat.Core.Outputs.Oracle.v1;

public class OracleOutput : DatabaseOutput
{
    public OracleOutput(DataSourceDefinition dataSource, DatabaseOutputType databaseOutputType,
        string tableOrProcedureName, ILogger logger, OracleOutputDatabaseObjectInitializer outputDatabaseObjectInitializer)
        : base(dataSource, databaseOutputType, tableOrProcedureName, logger, outputDatabaseObjectInitializer)
    {
    }

    /// <summary>
    /// Only the commands are disposed here; the workers' connections are left untouched.
    /// </summary>
    public override void Complete(TestExecutionSummary summary)
    {
        foreach (var outputWorker in OutputWorkers)
        {
            ((OracleCommand)(outputWorker.Command ??
                             throw new Exception("Command cannot be null here.")))
                .Dispose();
        }
    }

    public override void CreateWorkers(int numberOfThreads, string projectName)
    {
        // Both parts are double-quoted, so Oracle matches them case-sensitively: schema APP and
        // object Results give "APP"."Results", which does not match an object stored as RESULTS.
        var qualifiedName = $"\"{initializer.DatabaseObjectName.SchemaName}\".\"{initializer.DatabaseObjectName.ObjectName}\"";

        for (var threadNumber = 0; threadNumber < numberOfThreads; threadNumber++)
        {
            var cmd = new OracleCommand();
            if (databaseOutputType == DatabaseOutputType.Table)
            {
                // Column names are quoted as they stand, but bind names lose their spaces, so a
                // mapping "Test Name" yields "Test Name" in the column list and :TestName in
                // VALUES. BindByName stays false here, so values bind by position, and the
                // parameters added below follow the same mapping order as the columns.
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
                            => { return ":" + m.TargetColumnOrParameter.Name.Replace(" ", ""); }))}
                    )
            ";
            }
            else if (databaseOutputType == DatabaseOutputType.StoredProcedure)
            {
                StringBuilder sql = new StringBuilder();
                // The qualified name acts as a package prefix, e.g. BEGIN
                // "APP"."Results".SAVE_TEST_RESULT(:a, :b); END;.
                sql.Append($"BEGIN {qualifiedName}.SAVE_TEST_RESULT(");
                sql.Append(string.Join(", ", DatabaseColumnMappings.Select(m
                            => { return ":" + m.TargetColumnOrParameter.Name; })));
                sql.Append("); END;");
                cmd.CommandText = sql.ToString();
                // Named binding is needed because Return_Value is added before the mapped
                // parameters and has no placeholder in the text; positional binding would shift
                // every value by one.
                cmd.BindByName = true;
                cmd.Parameters.Add(new OracleParameter
                {
                    ParameterName = "Return_Value",
                    OracleDbType = OracleDbType.Int16,
                    Direction = System.Data.ParameterDirection.ReturnValue
                });
            }
            else
            {
                throw new Exception("Unknown SQL server output type. Only 'Table' and 'StoredProcedure'  are supported.");
            }

            // "TIMESTAMP(6)" and "NUMBER" are special-cased, and any other DataType is parsed as
            // an OracleDbType member name ignoring case. So "varchar2" becomes Varchar2, while
            // "VARCHAR2(100)" makes Enum.Parse throw and aborts CreateWorkers.
            cmd.Parameters
                .AddRange(DatabaseColumnMappings
                    .Select(m =>
                        new OracleParameter
                        {
                            ParameterName = m.TargetColumnOrParameter.Name.Replace(" ", ""),
                            OracleDbType = m.TargetColumnOrParameter.DataType switch
                            {
                                "TIMESTAMP(6)" => OracleDbType.TimeStamp,
                                "NUMBER" => OracleDbType.Int32,
                                _ => Enum.Parse<OracleDbType>(m.TargetColumnOrParameter.DataType, ignoreCase: true)
                            }
                        })
                    .ToArray());
            // Thread numbers run from 0 to numberOfThreads - 1, and every worker shares the
            // mapping list but owns its command.
            var worker = new OracleOutputWorker(threadNumber, DataSource.Name, projectName, DatabaseColumnMappings, logger)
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
        // The connection is returned already open, and the caller owns it from then on.
        var connection = new OracleConnection(DataSource.ConnectionString ??
                                              throw new CatException(message, shortMessage));
        connection.Open();
        return connection;
    }
}
