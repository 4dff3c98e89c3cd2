/*
 * Reads a PostgreSQL routine's parameter names and types from pg_proc. When overloads exist, it
 * takes the highest-oid routine with the given name in the given schema. Each row becomes a
 * ColumnOrParameter with length 0 and nullable set. A missing name or schema is sent as an empty
 * string, matches nothing and gives an empty list.
 */
using System.Collections.Generic;
using System.Data;
using OBVATO.Cat.Core.Outputs.Utils;
using Npgsql;

namespace OBVATO.Cat.Core.Outputs.Postgres.v1;

public class PostgresProcedureStructureRetriever : ProcedureStructureRetriever
{
    public override IEnumerable<ColumnOrParameter> GetParameterNames(object openConnection,
        DatabaseObjectName databaseObjectName)
    {
        var list = new List<ColumnOrParameter>();

        using var cmd = ((NpgsqlConnection)openConnection).CreateCommand();

        // proargnames and the comma-split oidvectortypes text are unnested side by side, so the
        // nth name pairs with the nth type. For example, (c_id uuid, c_name varchar) gives rows
        // (c_id, uuid) and (c_name, character varying). oidvectortypes leaves out type modifiers,
        // so the comma split is never confused by "numeric(10,2)".
        cmd.CommandText =
            @"    with proc as (
        select p.*
        from pg_catalog.pg_proc as p
            join pg_catalog.pg_namespace n on p.pronamespace = n.oid
        where p.proname = @procedureName
            and n.nspname = @schemaName
        order by p.oid desc
        limit 1
    )
    select
        unnest(p.proargnames) as parameter_name,
        trim(unnest(string_to_array((oidvectortypes(p.proargtypes)),
        ','))) as data_type
    from proc as p
        join pg_type t on p.prorettype = t.oid
    group by
        p.proargtypes,
        p.proargnames;";
        cmd.Parameters.AddWithValue("procedureName", databaseObjectName.ObjectName ?? string.Empty);
        cmd.Parameters.AddWithValue("schemaName", databaseObjectName.SchemaName ?? string.Empty);

        using var reader = cmd.ExecuteReader(CommandBehavior.Default);
        while (reader.Read())
        {
            list.Add(new ColumnOrParameter((string)reader["parameter_name"], (string)reader["data_type"], 0, true));
        }

        return list;
    }
}
