using OBVATO.Cat.Core.Outputs.Utils;
using DuckDB.NET.Data;

namespace OBVATO.Cat.Core.Outputs.DuckDB.v1;

/// <summary>
/// Reads the output table's own column list from information_schema.columns - names, types
/// and whether a column may be NULL - in the table's own order, for the table the name
/// (<see cref="DatabaseObjectName"/>) points at: a DuckDB output writes into a table only.
/// </summary>
public class DuckDBTableStructureRetriever : TableStructureRetriever
{
    /// <inheritdoc/>
    public override IEnumerable<ColumnOrParameter> GetColumnNames(object openConnection, DatabaseObjectName databaseObjectName)
    {
        var columns = new List<ColumnOrParameter>();

        using var command = ((DuckDBConnection)openConnection).CreateCommand();
        // The catalog placeholder comes last, so its parameter must be added last as well.
        command.CommandText =
            "SELECT column_name, data_type, is_nullable\n" +
            "FROM information_schema.columns\n" +
            "WHERE table_schema = ? AND table_name = ?" +
            (databaseObjectName.CatalogName == null ? "" : " AND table_catalog = ?") +
            " ORDER BY ordinal_position";

        command.Parameters.Add(new DuckDBParameter(databaseObjectName.SchemaName));
        command.Parameters.Add(new DuckDBParameter(databaseObjectName.ObjectName));
        if (databaseObjectName.CatalogName != null)
        {
            command.Parameters.Add(new DuckDBParameter(databaseObjectName.CatalogName));
        }

        // An absent table yields an empty list, not an error.
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // maxLength is always 0 here; no column length is read.
            columns.Add(new ColumnOrParameter(
                name: (string)reader["column_name"],
                type: (string)reader["data_type"],
                maxLength: 0,
                // is_nullable is 'YES' or 'NO' in DuckDB's information_schema.
                canBeNull: (string)reader["is_nullable"] == "YES"));
        }

        return columns;
    }
}
