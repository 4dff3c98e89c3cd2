/*
 * Reads a table's columns from information_schema.columns in ordinal order, matching schema and
 * table name exactly as stored. Data types come back in the long spellings NpgsqlTypeMapper
 * expects, such as "character varying".
 */
using System;
using System.Collections.Generic;
using System.Data;
using OBVATO.Cat.Core.Outputs.Utils;
using Npgsql;

namespace OBVATO.Cat.Core.Outputs.Postgres.v1;

public class PostgresTableStructureRetriever : TableStructureRetriever
{
    public override IEnumerable<ColumnOrParameter> GetColumnNames(object openConnection,
        DatabaseObjectName databaseObjectName)
    {
        var list = new List<ColumnOrParameter>();

        using var cmd = ((NpgsqlConnection)openConnection).CreateCommand();

        // information_schema.columns lists only columns the connected role holds some privilege
        // on, so a table it cannot access yields an empty list.
        cmd.CommandText =
            @" SELECT c.column_name, c.data_type, c.character_maximum_length, c.is_nullable
 FROM information_schema.columns AS c
 WHERE c.table_schema = @schemaName
     AND c.table_name = @tableName
 ORDER BY c.ordinal_position;";
        cmd.Parameters.AddWithValue("schemaName", databaseObjectName.SchemaName ?? string.Empty);
        cmd.Parameters.AddWithValue("tableName", databaseObjectName.ObjectName ?? string.Empty);

        using var reader = cmd.ExecuteReader(CommandBehavior.Default);
        while (reader.Read())
        {
            // character_maximum_length is NULL for non-character types and becomes 0, and
            // is_nullable holds YES or NO. For example, a varchar(200) NOT NULL column named c
            // yields (c, character varying, 200, false).
            list.Add(new ColumnOrParameter(
                (string)reader["column_name"],
                (string)reader["data_type"],
                (reader["character_maximum_length"] == DBNull.Value ? 0 : (int)reader["character_maximum_length"]),
                string.Equals((string)reader["is_nullable"], "yes", StringComparison.OrdinalIgnoreCase)));
        }

        return list;
    }
}
