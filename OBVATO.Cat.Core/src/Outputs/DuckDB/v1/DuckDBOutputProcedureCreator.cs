using OBVATO.Cat.Core.Exceptions;
using OBVATO.Cat.Core.Outputs.Utils;

namespace OBVATO.Cat.Core.Outputs.DuckDB.v1;

/// <summary>
/// DuckDB has no stored procedures; the DuckDB output writes into a table only, so
/// <c>Procedure:</c> is refused.
/// </summary>
public class DuckDBOutputProcedureCreator : OutputProcedureCreator
{
    /// <summary>The data source's name, for the message.</summary>
    public string DataSourceName { get; set; } = "";

    /// <inheritdoc/>
    public override void CreateDefaultProcedureIfNotExists(object openConnection, DatabaseObjectName databaseObjectName)
    {
        // Always throws, whatever the connection or name, so a Procedure: output fails when its
        // objects are set up.
        throw new CatException(
            "A DuckDB output writes into a table only; DuckDB has no stored procedures. " +
            $"Replace 'Procedure: {databaseObjectName.OriginalName}' with 'Table: ...' on the output that names data source '{DataSourceName}'.",
            $"DuckDB output: Procedure is not supported.");
    }
}
