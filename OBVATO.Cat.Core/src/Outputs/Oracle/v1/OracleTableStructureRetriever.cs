/*
 * Lists the columns of an Oracle table in COLUMN_ID order, each with its data type, declared
 * character length and nullability. When a schema is given it reads all_tab_cols filtered by
 * owner; otherwise it reads USER_TAB_COLS of the connected user. A catalog part is rejected before
 * any query runs.
 */
using OBVATO.Cat.Core.Exceptions;
using OBVATO.Cat.Core.Outputs.Utils;
using Oracle.ManagedDataAccess.Client;

namespace OBVATO.Cat.Core.Outputs.Oracle.v1;

/// <summary>
/// Retriever of table structure for oracle database.
/// </summary>
public class OracleTableStructureRetriever : TableStructureRetriever
{
    public override IEnumerable<ColumnOrParameter> GetColumnNames(object openConnection, DatabaseObjectName databaseObjectName)
    {
        List<ColumnOrParameter> columnNames = [];

        using var command = ((OracleConnection)openConnection).CreateCommand();

        if (!string.IsNullOrWhiteSpace(databaseObjectName.CatalogName))
        {
            throw new CatException($"It is not possible to specify catalog for output table: '{databaseObjectName.CatalogName}'.",
                "Catalog was specified for ORACLE output table.");
        }

        command.BindByName = true;
        // TABLE_NAME is matched exactly, so an unquoted lower-case name will not find a table that
        // the dictionary stores in upper case.
        command.Parameters.Add(new OracleParameter("tableName", databaseObjectName.ObjectName));

        if (!string.IsNullOrWhiteSpace(databaseObjectName.SchemaName)) //optimized
        {
            // The *_TAB_COLS views also list hidden and virtual columns, unlike *_TAB_COLUMNS, so
            // such columns appear in the result as well.
            command.CommandText = "SELECT  c.COLUMN_NAME , c.DATA_TYPE , c.CHAR_COL_DECL_LENGTH, c.NULLABLE \n" +
                                  "FROM    all_tab_cols c\n" +
                                  "WHERE   c.TABLE_NAME = :tableName \n" +
                                  "        AND c.OWNER = :owner \n" +
                                  "ORDER BY c.COLUMN_ID";
            command.Parameters.Add(new OracleParameter("owner", databaseObjectName.SchemaName));
        }
        else
        {
            command.CommandText = """
                                   SELECT  c.COLUMN_NAME , c.DATA_TYPE , c.CHAR_COL_DECL_LENGTH, c.NULLABLE
                                   FROM    USER_TAB_COLS c
                                   WHERE   c.TABLE_NAME  = :tableName 
                                   ORDER BY c.COLUMN_ID
                                   """;
        }


        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            // CHAR_COL_DECL_LENGTH is NULL for non-character columns and becomes 0; otherwise it
            // arrives as decimal and is narrowed to int, e.g. NVARCHAR2(200) gives 200. NULLABLE
            // holds 'Y' or 'N', and only 'Y' maps to true.
            columnNames.Add(new ColumnOrParameter((string)reader["COLUMN_NAME"], (string)reader["DATA_TYPE"],
                (int)(reader["CHAR_COL_DECL_LENGTH"] == DBNull.Value ? 0 :  (decimal)reader["CHAR_COL_DECL_LENGTH"]), (string)reader["NULLABLE"] == "Y"));
        }

        return columnNames;
    }
}
