namespace OBVATO.Cat.Core.Outputs.Utils;

/// <summary>
/// Reads the columns of an output table in their order; a missing table gives an empty list.
/// </summary>
public abstract class TableStructureRetriever
{
    public abstract IEnumerable<ColumnOrParameter> GetColumnNames(object openConnection, DatabaseObjectName databaseObjectName);
}
