namespace OBVATO.Cat.Core.Outputs.Utils;

/// <summary>
/// Creates the built-in results table under the given name when no table of that name exists.
/// </summary>
public abstract class OutputTableCreator
{
    public abstract void CreateDefaultTableIfNotExists(object openConnection, DatabaseObjectName databaseObjectName);
}
