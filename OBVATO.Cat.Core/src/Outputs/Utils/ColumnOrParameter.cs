namespace OBVATO.Cat.Core.Outputs.Utils;

/// <summary>
/// A column of an output table or a parameter of an output procedure, as read from the database.
/// </summary>
public class ColumnOrParameter
{
    public ColumnOrParameter(string name, string type, int maxLength, bool canBeNull)
    {
        Name = name;
        DataType = type;
        MaxLength = maxLength;
        CanBeNull = canBeNull;
    }

    public string Name { get; }

    /// <summary>The type name the database reports, e.g. "nvarchar" or "integer".</summary>
    public string DataType { get; }

    /// <summary>Declared character length; 0 when none was read.</summary>
    public int MaxLength { get; }

    public bool CanBeNull { get; }

    public override string ToString() => $"{Name} ({DataType})";
}
