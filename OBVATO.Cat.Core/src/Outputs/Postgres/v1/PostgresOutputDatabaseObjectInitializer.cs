/*
 * Ties the shared OutputDatabaseObjectInitializer to its PostgreSQL name parser, schema finder,
 * table and procedure creators and structure retrievers by passing them to the base constructor,
 * adding no behaviour of its own; PostgresOutput reads the resolved object name from it.
 */
using OBVATO.Cat.Core.Outputs.Utils;

namespace OBVATO.Cat.Core.Outputs.Postgres.v1;

public class PostgresOutputDatabaseObjectInitializer : OutputDatabaseObjectInitializer
{
    public PostgresOutputDatabaseObjectInitializer(DatabaseObjectNameParser databaseObjectNameParser,
        PostgresSchemaFinder defaultSchemaFinder,
        PostgresOutputTableCreator postgresOutputTableCreator, PostgresOutputProcedureCreator postgresOutputProcedureCreator,
        PostgresTableStructureRetriever postgresTableStructureRetriever, PostgresProcedureStructureRetriever postgresProcedureStructureRetriever) : base(databaseObjectNameParser, defaultSchemaFinder, postgresOutputTableCreator, postgresOutputProcedureCreator, postgresTableStructureRetriever, postgresProcedureStructureRetriever)
    {
    }
}
