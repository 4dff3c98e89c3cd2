namespace OBVATO.Cat.Core.Outputs.Utils;

/// <summary>
/// Creates the built-in results procedure (and the table it writes to) under the given name when
/// no procedure of that name exists.
/// </summary>
public abstract class OutputProcedureCreator
{
    public abstract void CreateDefaultProcedureIfNotExists(object openConnection, DatabaseObjectName databaseObjectName);
}
