using Autofac.Core.Resolving.Pipeline;
using OBVATO.Cat.Core.Outputs.Utils;

namespace OBVATO.Cat.Core.Outputs.Oracle.v1;

/// <summary>
/// Resolving table create and procedure not neccessary, 
/// Oracle database object initializer for initializing package and table as well
/// instead of classic stored procedure in MSSQL
/// </summary>
/// <param name="databaseObjectNameParser">parser of database object names</param>
/// <param name="defaultSchemaFinder">default schema finder</param>
/// <param name="outputTableCreator">output table creator</param>
/// <param name="outputProcedureCreator">output procedure creator</param>
/// <param name="tableStructureRetriever">table structure retriever</param>
/// <param name="procedureStructureRetriever">procedure structure retriever</param>
public class OracleOutputDatabaseObjectInitializer(
    DatabaseObjectNameParser databaseObjectNameParser,
    OracleSchemaFinder defaultSchemaFinder,
    OracleOutputTableCreator outputTableCreator,
    OracleOutputProcedureCreator outputProcedureCreator,
    OracleTableStructureRetriever tableStructureRetriever,
    OracleProcedureStructureRetriever procedureStructureRetriever)
    : OutputDatabaseObjectInitializer(databaseObjectNameParser, defaultSchemaFinder, outputTableCreator, outputProcedureCreator, tableStructureRetriever, procedureStructureRetriever);
