namespace OBVATO.Cat.Core.Outputs.Utils;

/// <summary>
/// Reads the parameters of an output procedure in their order; a missing procedure gives an empty
/// list.
/// </summary>
public abstract class ProcedureStructureRetriever
{
    public abstract IEnumerable<ColumnOrParameter> GetParameterNames(object openConnection, DatabaseObjectName databaseObjectName);
}
