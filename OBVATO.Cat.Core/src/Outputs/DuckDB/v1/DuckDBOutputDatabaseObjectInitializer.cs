using OBVATO.Cat.Core.Outputs.Utils;
using Serilog;

namespace OBVATO.Cat.Core.Outputs.DuckDB.v1;

/// <summary>
/// Ties the DuckDB schema finder, table and procedure creators and structure retrievers
/// together for the DuckDB output, and passes the data source's name on to the creators.
/// </summary>
public class DuckDBOutputDatabaseObjectInitializer : OutputDatabaseObjectInitializer
{
    /// <summary>
    /// Kept as the DuckDB types so DataSourceName can reach both creators; the base class holds
    /// them only as the general types.
    /// </summary>
    private readonly DuckDBOutputTableCreator tableCreator;
    private readonly DuckDBOutputProcedureCreator procedureCreator;

    public DuckDBOutputDatabaseObjectInitializer(DatabaseObjectNameParser databaseObjectNameParser, DuckDBSchemaFinder defaultSchemaFinder, DuckDBOutputTableCreator tableCreator, DuckDBOutputProcedureCreator procedureCreator, DuckDBTableStructureRetriever tableStructureRetriever, DuckDBProcedureStructureRetriever procedureStructureRetriever)
        : base(databaseObjectNameParser, defaultSchemaFinder, tableCreator, procedureCreator, tableStructureRetriever, procedureStructureRetriever)
    {
        this.tableCreator = tableCreator;
        this.procedureCreator = procedureCreator;
    }

    /// <summary>The data source's name, for the error messages of the creators.</summary>
    public string DataSourceName
    {
        // Write-only: the name lives in the two creators, not here.
        set
        {
            tableCreator.DataSourceName = value;
            procedureCreator.DataSourceName = value;
        }
    }
}
