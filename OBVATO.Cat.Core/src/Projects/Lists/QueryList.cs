/*
 * Describes where a list of queries is read from, backed by a settings Row. Provider, connection
 * string and query are read from the row on each access, and Name goes through it in both
 * directions. Each instance gets its own new Guid. GetImplicitQueryList points back at the project
 * file through Yaml@1.
 */
using OBVATO.Cat.Core.Providers;
using OBVATO.Cat.Core.Utils.Synonyms;

namespace OBVATO.Cat.Core.Projects.Lists;

public class QueryList : IProjectList
{
    private bool? _isEditable = null;
    public QueryList(Row settings, bool isImplicit = false)
    {
        QueryListID = Guid.NewGuid();
        Settings = settings;
        IsImplicit = isImplicit;
    }

    public int Order { get; set; }
    public Guid QueryListID { get; set; }
    public Guid ListID => QueryListID;
    public string Name
    {
        get => Settings.GetOptionalValue<string?>(ReservedNames.Name);
        set => Settings.SetValue(ReservedNames.Name, value);
    }
    public string ProviderNameAndVersion => Settings.GetRequiredValue<string>(CatSynonym.Provider);
    public string ConnectionString => Settings.GetRequiredValue<string>(CatSynonym.ConnectionString);
    public string Query => Settings.GetRequiredValue<string>(CatSynonym.Query);
    /// <summary>
    /// Cached after the first read; writeback support is decided by ListConstants from the provider
    /// string as it was at that moment.
    /// </summary>
    public bool IsEditable => _isEditable ?? (bool)(_isEditable = ListConstants.SupportsWriteback(ProviderNameAndVersion)!);
    public Row Settings { get; }
    public bool IsImplicit { get; }
    /// <summary>
    /// An unnamed list at Order 1 with provider "Yaml@1" shows as "# 1: no name (Yaml@1)".
    /// </summary>
    public string FullName => $"# {Order}: {(Name ?? "no name")} ({ProviderNameAndVersion})";

    public static QueryList GetImplicitQueryList(string projectPath, string queriesKeyName)
    {
        // Marked implicit; the query "/" + queriesKeyName selects that key of the project file,
        // e.g. "/Queries".
        return new QueryList
        (
            new Row("project file queries")
            {
                {  "Name",  "Project file"},
                {  "Provider", "Yaml@1"},
                {  "ConnectionString", projectPath},
                {  "Query", "/" + queriesKeyName}
            },
            true
        );
    }
}
