using OBVATO.Cat.Core.Exceptions;

namespace OBVATO.Cat.Core.Outputs.Utils;

/// <summary>
/// Finds the schema the connection uses for names written without one.
/// </summary>
public abstract class DefaultSchemaFinder
{
    /// <summary>
    /// Returns the connection's default schema; throws CatException when the database reports none.
    /// </summary>
    public string FindDefaultSchema(object openConnection)
    {
        ArgumentNullException.ThrowIfNull(openConnection);

        string? schema = FindDefaultSchemaImplementation(openConnection);
        if (string.IsNullOrWhiteSpace(schema))
        {
            throw new CatException("The database did not report a default schema for the output. Write the output table or procedure name with its schema, e.g. 'schema.name'.",
                "Default schema of the output database was not found.");
        }
        return schema;
    }

    protected abstract string? FindDefaultSchemaImplementation(object openConnection);
}
