/*
 * Describes where a list of tests is read from, backed by a settings Row. Provider, connection
 * string and query are read from that row on each access, and Name is stored in it. Order is
 * assigned later by the loader and shows up in FullName. GetImplicitTestList points back at the
 * project file through Yaml@1.
 */
using OBVATO.Cat.Core.Providers;
using OBVATO.Cat.Core.Utils.Synonyms;

namespace OBVATO.Cat.Core.Projects.Lists;

public class TestList : IProjectList
{
    private bool? _isEditable = null;
    public TestList(Row settings, bool isImplicit = false)
    {
        TestListID = Guid.NewGuid();
        Settings = settings;
        IsImplicit = isImplicit;
    }

    public int Order { get; set; }

    public Guid TestListID { get; set; }
    public Guid ListID => TestListID;
    public string Name
    {
        get => Settings.GetOptionalValue<string?>(ReservedNames.Name);
        set => Settings.SetValue(ReservedNames.Name, value);
    }
    public string ProviderNameAndVersion => Settings.GetRequiredValue<string>(CatSynonym.Provider);
    /// <summary>
    /// The first call fixes the cached value; a provider changed afterwards in Settings is not
    /// reflected.
    /// </summary>
    public bool IsEditable => _isEditable ?? (bool)(_isEditable = ListConstants.SupportsWriteback(ProviderNameAndVersion)!);
    public string ConnectionString => Settings.GetRequiredValue<string>(CatSynonym.ConnectionString);
    public string Query => Settings.GetRequiredValue<string>(CatSynonym.Query);
    public Row Settings { get; }
    public bool IsImplicit { get; }
    /// <summary>
    /// Example: the third list, unnamed, on "Yaml@1" reads "# 3: no name (Yaml@1)".
    /// </summary>
    public string FullName => $"# {Order}: {(Name ?? "no name")} ({ProviderNameAndVersion})";

    public static TestList GetImplicitTestList(string projectPath, string testsKeyName)
    {
        // Marked implicit; with testsKeyName "Tests" the query becomes "/Tests" inside the project
        // file.
        return new TestList
        (
            new Row("project file tests")
            {
                {  "Name",  "Project file"},
                {  "Provider", "Yaml@1"},
                {  "ConnectionString", projectPath},
                {  "Query", "/" + testsKeyName}
            },
            true
        );
    }
}
