using OBVATO.Cat.Core.Exceptions;
using OBVATO.Cat.Core.Outputs.Utils;

namespace OBVATO.Cat.Core.Outputs.DuckDB.v1;

/// <summary>
/// DuckDB has no stored procedures; the DuckDB output writes into a table only, so
/// looking up the parameters of a <c>Procedure:</c> is refused.
/// </summary>
public class DuckDBProcedureStructureRetriever : ProcedureStructureRetriever
{
    /// <inheritdoc/>
    public override IEnumerable<ColumnOrParameter> GetParameterNames(object openConnection, DatabaseObjectName databaseObjectName)
    {
        // Always throws; a DuckDB output has no procedure parameters to read.
        throw new CatException(
            "A DuckDB output writes into a table only; DuckDB has no stored procedures. " +
            $"Replace 'Procedure: {databaseObjectName.OriginalName}' with 'Table: ...'.",
            "DuckDB output: Procedure is not supported.");
    }
}
