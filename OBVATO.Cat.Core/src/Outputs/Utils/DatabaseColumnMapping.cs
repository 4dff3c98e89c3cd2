using OBVATO.Cat.Core.Projects;

namespace OBVATO.Cat.Core.Outputs.Utils;

/// <summary>
/// Pairs a test result property with the column or parameter that receives its value.
/// </summary>
public class DatabaseColumnMapping
{
    public DatabaseColumnMapping(CatName catName, ColumnOrParameter targetColumnOrParameter)
    {
        CatName = catName;
        TargetColumnOrParameter = targetColumnOrParameter;
    }

    public CatName CatName { get; }

    public ColumnOrParameter TargetColumnOrParameter { get; }

    public override string ToString() => $"{CatName} -> {TargetColumnOrParameter.Name}";
}
