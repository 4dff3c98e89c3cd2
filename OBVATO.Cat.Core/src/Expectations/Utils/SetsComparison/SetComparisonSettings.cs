using OBVATO.Cat.Core.Projects;

namespace OBVATO.Cat.Core.Expectations.Utils.SetsComparison;

/// <summary>
/// Settings shared by the expectations that compare two sets; SetsComparisonSettingsParser fills
/// them.
/// </summary>
public class SetComparisonSettings : ExpectationSettings
{
    public DataSourceDefinition FirstDataSource { get; set; } = null!;

    public DataSourceDefinition SecondDataSource { get; set; } = null!;

    public string FirstQuery { get; set; } = "";

    public string SecondQuery { get; set; } = "";

    public ValueComparatorSettings ValueComparatorSettings { get; set; } = new();

    /// <summary>
    /// How many differences are collected before the comparison stops; 0 still finds one but shows
    /// no data.
    /// </summary>
    public int MaximumErrorsLogged { get; set; } = 1;

    /// <summary>
    /// The key specification; null compares without a key.
    /// </summary>
    public string? Key { get; set; }

    public bool SortData { get; set; }
}
