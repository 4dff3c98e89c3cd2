/*
 * Registers with Autofac the database-object name parser and, for each database output family (SQL
 * Server v1 and v2, Oracle, Postgres and DuckDB), the output class together with its object
 * initializer, table and procedure creators, worker, schema finder and table and procedure
 * structure retrievers. Every registration is AsSelf, so each component can only be resolved by
 * its concrete type. OutputManager resolves database outputs by the Type that
 * DatabaseOutputTypeMapper returns, so that type must be registered here for resolution to
 * succeed.
 */
using Autofac;
using OBVATO.Cat.Core.Outputs.DuckDB.v1;
using OBVATO.Cat.Core.Outputs.Oracle.v1;
using OBVATO.Cat.Core.Outputs.Postgres.v1;
using OBVATO.Cat.Core.Outputs.SqlServer.v1;
using OBVATO.Cat.Core.Outputs.Utils;
using System.Reflection.Metadata.Ecma335;

namespace OBVATO.Cat.Core.Outputs
{
    /// <summary>
    /// This is an Autofac module, so its registrations take effect only when it is registered into
    /// the container builder.
    /// </summary>
    public class OutputsModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // No lifetime is given, so Autofac's default applies and each resolve creates a new
            // instance; OutputManager receives one through its constructor.
            builder.RegisterType<DatabaseObjectNameParser>()
                .AsSelf();

            //SQLServer Outputs
            builder.RegisterType<SqlServerOutput>()
                .AsSelf();

            // The unqualified names in this group bind to the SqlServer.v1 namespace through the
            // using directives at the top.
            builder.RegisterType<SqlServerOutputDatabaseObjectInitializer>()
                .AsSelf();

            builder.RegisterType<SqlServerOutputTableCreator>()
                .AsSelf();

            builder.RegisterType<SqlServerOutputProcedureCreator>()
                .AsSelf();

            builder.RegisterType<SqlServerOutputWorker>()
                .AsSelf();

            builder.RegisterType<SqlServerProcedureStructureRetriever>()
                .AsSelf();

            builder.RegisterType<SqlServerSchemaFinder>()
                .AsSelf();

            builder.RegisterType<SqlServerTableStructureRetriever>()
                .AsSelf();

            //SQLServer Outputs v2
            builder.RegisterType<Outputs.SqlServer.v2.SqlServerOutput>()
                .AsSelf();

            // The v2 SQL Server types reuse the v1 class names, so this group writes them fully
            // qualified to keep the two sets apart in the container.
            builder.RegisterType<Outputs.SqlServer.v2.SqlServerOutputDatabaseObjectInitializer>()
                .AsSelf();

            builder.RegisterType<Outputs.SqlServer.v2.SqlServerOutputProcedureCreator>()
                .AsSelf();

            builder.RegisterType<Outputs.SqlServer.v2.SqlServerOutputTableCreator>()
                .AsSelf();

            builder.RegisterType<Outputs.SqlServer.v2.SqlServerOutputWorker>()
                .AsSelf();

            builder.RegisterType<Outputs.SqlServer.v2.SqlServerProcedureStructureRetriever>()
                .AsSelf();

            builder.RegisterType<Outputs.SqlServer.v2.SqlServerSchemaFinder>()
                .AsSelf();

            builder.RegisterType<Outputs.SqlServer.v2.SqlServerTableStructureRetriever>()
                .AsSelf();

            // Oracle components come from the Oracle.v1 namespace and follow the same eight-part
            // pattern as SQL Server.
            builder.RegisterType<OracleOutput>()
                .AsSelf();

            builder.RegisterType<OracleOutputDatabaseObjectInitializer>()
                .AsSelf();

            builder.RegisterType<OracleOutputProcedureCreator>()
                .AsSelf();

            builder.RegisterType<OracleOutputTableCreator>()
                .AsSelf();

            builder.RegisterType<OracleOutputWorker>()
                .AsSelf();

            builder.RegisterType<OracleProcedureStructureRetriever>()
                .AsSelf();

            builder.RegisterType<OracleSchemaFinder>()
                .AsSelf();

            builder.RegisterType<OracleTableStructureRetriever>()
                .AsSelf();

            //Postgres v1
            builder.RegisterType<PostgresOutput>()
                .AsSelf();

            // Postgres components come from the Postgres.v1 namespace, with the same set of roles.
            builder.RegisterType<PostgresOutputDatabaseObjectInitializer>()
                .AsSelf();

            builder.RegisterType<PostgresOutputProcedureCreator>()
                .AsSelf();

            builder.RegisterType<PostgresOutputTableCreator>()
                .AsSelf();

            builder.RegisterType<PostgresOutputWorker>()
                .AsSelf();

            builder.RegisterType<PostgresProcedureStructureRetriever>()
                .AsSelf();

            builder.RegisterType<PostgresSchemaFinder>()
                .AsSelf();

            builder.RegisterType<PostgresTableStructureRetriever>()
                .AsSelf();

            //DuckDB v1
            builder.RegisterType<DuckDBOutput>()
                .AsSelf();

            // DuckDB components come from the DuckDB.v1 namespace and complete the set of
            // registered providers.
            builder.RegisterType<DuckDBOutputDatabaseObjectInitializer>()
                .AsSelf();

            builder.RegisterType<DuckDBOutputProcedureCreator>()
                .AsSelf();

            builder.RegisterType<DuckDBOutputTableCreator>()
                .AsSelf();

            builder.RegisterType<DuckDBOutputWorker>()
                .AsSelf();

            builder.RegisterType<DuckDBProcedureStructureRetriever>()
                .AsSelf();

            builder.RegisterType<DuckDBSchemaFinder>()
                .AsSelf();

            builder.RegisterType<DuckDBTableStructureRetriever>()
                .AsSelf();
        }
    }
}
