/*
 * Describes where a list of data sources is read from, backed entirely by a settings Row.
 * Provider, connection string and query are read from the row on each access, and Name is read and
 * written through it. Each instance gets a new Guid. GetImplicitDataSourceList builds a row that
 * points back at the project file with the Yaml@1 provider.
 */
using OBVATO.Cat.Core.Providers;
using OBVATO.Cat.Core.Utils.Synonyms;

namespace OBVATO.Cat.Core.Projects.Lists;

public class DataSourceList : IProjectList
{
    private bool? _isEditable = null;
    public DataSourceList(Row settings, bool isImplicit = false)
    {
        DataSourceListID = Guid.NewGuid();
        Settings = settings;
        IsImplicit = isImplicit;
    }

    public int Order { get; set; }
    public Guid DataSourceListID { get; set; }
    public Guid ListID => DataSourceListID;
    public string Name
    {
        get => Settings.GetOptionalValue<string?>(ReservedNames.Name);
        set => Settings.SetValue(ReservedNames.Name, value);
    }
    public string ProviderNameAndVersion => Settings.GetRequiredValue<string>(CatSynonym.Provider);
    public string ConnectionString => Settings.GetRequiredValue<string>(CatSynonym.ConnectionString);
    public string Query => Settings.GetRequiredValue<string>(CatSynonym.Query);
    /// <summary>
    /// Computed on first read and cached in _isEditable, so a later change to the row's provider
    /// does not change the answer.
    /// </summary>
    public bool IsEditable => _isEditable ?? (bool)(_isEditable = ListConstants.SupportsWriteback(ProviderNameAndVersion)!);
    public Row Settings { get; }
    public bool IsImplicit { get; }
    /// <summary>
    /// Example: Order 2 with no Name and provider "Yaml@1" gives "# 2: no name (Yaml@1)".
    /// </summary>
    public string FullName => $"# {Order}: {(Name ?? "no name")} ({ProviderNameAndVersion})";

    public static DataSourceList GetImplicitDataSourceList(string projectPath, string dataSourcesKeyname)
    {
        // The query is "/" plus the key name, e.g. "/DataSources"; the provider "Yaml@1" matches
        // the writeback list's "yaml@1" because that match ignores case.
        return new DataSourceList
        (
            new Row("project file data sources")
            {
                {  "Name",  "Project file"},
                {  "Provider", "Yaml@1"},
                {  "ConnectionString", projectPath},
                {  "Query", "/" + dataSourcesKeyname}
            },
            true
        );
    }
}
