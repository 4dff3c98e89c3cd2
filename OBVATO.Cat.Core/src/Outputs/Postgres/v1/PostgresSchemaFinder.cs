using OBVATO.Cat.Core.Outputs.Utils;
using Npgsql;

namespace OBVATO.Cat.Core.Outputs.Postgres.v1;

/// <summary>
/// Uses the schema PostgreSQL itself creates unqualified names in, <c>current_schema()</c>: the
/// first existing search_path entry, with "$user" already resolved. Falls back to "public" when no
/// search_path entry exists.
/// </summary>
public class PostgresSchemaFinder : DefaultSchemaFinder
{
    protected override string FindDefaultSchemaImplementation(object openConnection)
    {
        using var cmd = new NpgsqlCommand("SELECT current_schema();", (NpgsqlConnection)openConnection);
        // current_schema() is NULL when no search_path entry exists, which comes back as DBNull.
        var currentSchema = cmd.ExecuteScalar() as string;

        if (string.IsNullOrWhiteSpace(currentSchema))
        {
            return "public";
        }

        return currentSchema;
    }
}
