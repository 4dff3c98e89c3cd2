using System.Data;

namespace OBVATO.Cat.Core.Providers;

/// <summary>
/// Modelling of the metadata about a single column in a <see cref="DataTable"/>
/// </summary>
public class Column
{
    /// <summary>
    /// Creates a new instance of a column from its name and data type.
    /// </summary>
    /// <param name="columnName">Name of the column</param>
    /// <param name="type">Data type of the column</param>
    public Column(string columnName, Type type)
    {
        ColumnName = columnName;
        Type = type;
    }

    /// <summary>
    /// Name of the column
    /// </summary>
    public string ColumnName { get; init; }

    /// <summary>
    /// Gets the data type for every entry in this column
    /// </summary>
    public Type Type { get; init; }

    public override string ToString()
    {
        // Uses the short type name without its namespace, so a column "Id" of type int is shown as
        // "Id (Int32)".
        return $"{ColumnName} ({Type.Name})";
    }
}
