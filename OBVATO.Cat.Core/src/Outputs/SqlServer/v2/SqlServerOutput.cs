using System;
using System.Collections.Generic;
using OBVATO.Cat.Core.Exceptions;
using OBVATO.Cat.Core.Executors;
using System.Linq;
using OBVATO.Cat.Core.Expectations;
using OBVATO.Cat.Core.Outputs.Utils;
using OBVATO.Cat.Core.Projects;
using Microsoft.Data.SqlClient;
using Serilog;
using Serilog.Core;

namespace OBVATO.Cat.Core.Outputs.SqlServer.v2
{
    
    /// <summary>
    /// SQL Server output that prepares one command per worker thread, for a table insert or for a
    /// stored procedure call.
    /// </summary>
    public class SqlServerOutput : DatabaseOutput
    {
        public SqlServerOutput
        (
            DataSourceDefinition dataSource,
            DatabaseOutputType databaseOutputType, 
            string tableOrProcedureName,
            ILogger logger,
            SqlServerOutputDatabaseObjectInitializer sqlServerOutputDatabaseObjectInitializer
        )
         : base(dataSource, 
               databaseOutputType, 
               tableOrProcedureName,
               logger,
               sqlServerOutputDatabaseObjectInitializer)
        {
            
        }

        public override void Complete(TestExecutionSummary summary)
        {
            // do not call base.Complete(summary) because of https://docs.microsoft.com/en-us/dotnet/api/system.data.sqlclient.sqlcommand.close?view=dotnet-plat-ext-7.0
            
            foreach (var worker in OutputWorkers)
            {
                ((SqlCommand)(worker.Command ?? throw new Exception("Command cannot be null here."))).Dispose();
            }
        }
        
        public override void CreateWorkers(int numberOfThreads, string projectName)
        {
            // Each name part is bracket-quoted, with "]" doubled, so that names with spaces or
            // brackets stay one identifier. A null part gives empty brackets.
            string qualifiedName = $"[{initializer.DatabaseObjectName.SchemaName?.Replace("]", "]]")}].[{initializer.DatabaseObjectName.ObjectName?.Replace("]", "]]")}]";
            if (initializer.DatabaseObjectName.CatalogName != null)
            {
                qualifiedName = $"[{initializer.DatabaseObjectName.CatalogName.Replace("]", "]]")}]." + qualifiedName;
            }
            for (int i = 0; i < numberOfThreads; i++)
            {
                
                var command = new SqlCommand();
                if (databaseOutputType == DatabaseOutputType.Table)
                {
                    // Column lists are bracket-quoted, but parameter names only drop spaces and
                    // must match the names the worker looks up.
                    command.CommandText = $"""

                                                        INSERT INTO {qualifiedName}
                                                        (
                                                            {string.Join(",", DatabaseColumnMappings.Select(m => "[" + m.TargetColumnOrParameter.Name.Replace("]", "]]") + "]"))}
                                                        )
                                                        VALUES
                                                            (
                                                                {string.Join(",", DatabaseColumnMappings.Select(m => "@" + m.TargetColumnOrParameter.Name.Replace(" ", "")))}
                                                            );
                                           """;
                }
                else if (databaseOutputType == DatabaseOutputType.StoredProcedure)
                {
                    // For a procedure, the quoted name is the command text, and parameters bind by
                    // name rather than by position.
                    command.CommandText = qualifiedName;
                    command.CommandType = System.Data.CommandType.StoredProcedure;
                }
                else
                {
                    throw new System.Exception("Unknown SQL server output type. Only 'Table' and 'StoredProcedure'  are supported.");
                }

                command.Parameters.AddRange(DatabaseColumnMappings.Select(m => new SqlParameter()
                {
                    ParameterName = "@" + m.TargetColumnOrParameter.Name.Replace(" ",""),
                    SqlDbType = Enum.Parse<System.Data.SqlDbType>(m.TargetColumnOrParameter.DataType, true)
                }).ToArray());
                // 1800 seconds, i.e. 30 minutes per insert or call.
                command.CommandTimeout = 1800;

                // Every worker gets its own command so that parameter values set by one thread are
                // not overwritten by another.
                var worker = new SqlServerOutputWorker(i, DataSource.Name, projectName, DatabaseColumnMappings, logger)
                {
                    Command = command,

                };

                OutputWorkers.Add(worker);
            }

        }

        protected override object GetOpenConnection()
        {
            string longMessage = $"The data source '{this.DataSource.Name}' does not have defined connection string.";
            string shortMessage = "The data source does not have a defined connection string.";
            // The caller owns the opened connection and must dispose it.
            var connection = new SqlConnection(DataSource.ConnectionString ?? throw new CatException(longMessage, shortMessage));
            connection.Open();
            return connection;

        }

    }

}
