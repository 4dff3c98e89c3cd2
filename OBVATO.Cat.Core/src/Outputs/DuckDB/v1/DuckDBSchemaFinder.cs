using OBVATO.Cat.Core.Outputs.Utils;
using DuckDB.NET.Data;

namespace OBVATO.Cat.Core.Outputs.DuckDB.v1;

/// <summary>
/// Finds the current schema - <c>current_schema()</c>, which is <c>main</c> until a
/// connection's <c>USE</c> changes it, and only in that connection.
/// </summary>
public class DuckDBSchemaFinder : DefaultSchemaFinder
{
    /// <inheritdoc/>
    protected override string FindDefaultSchemaImplementation(object openConnection)
    {
        using var command = ((DuckDBConnection)openConnection).CreateCommand();
        command.CommandText = @"SELECT current_schema()";
        var result = command.ExecuteScalar() as string;
        // A null or blank result falls back to "main".
        return string.IsNullOrWhiteSpace(result) ? "main" : result;
    }
}
