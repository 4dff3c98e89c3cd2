namespace OBVATO.Cat.Core.Projects;

/// <summary>
/// Column names of the rows a data source or query list returns.
/// </summary>
public static class Synonyms
{
    public const string Name = "Name";
    public const string DataSourceName = "Data Source Name";
    public const string Provider = "Provider";
}
