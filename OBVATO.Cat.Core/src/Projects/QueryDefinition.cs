/*
 * A query list item that wraps one settings Row and reads its fields through synonym sets. Either
 * "Name" or "Query Name", for example, supplies the query name. Each property reads the row again
 * on every access, so nothing is cached. Each optional field comes in a pair whose Raw form
 * differs only in the final flag it passes.
 */
using OBVATO.Cat.Core.Projects.Lists;
using OBVATO.Cat.Core.Providers;
using OBVATO.Cat.Core.Utils.Synonyms;

namespace OBVATO.Cat.Core.Projects;

public class QueryDefinition : IProjectListItem
{
    public Guid QueryListID { get; set; }
    public QueryDefinition(Row settings, Guid queryListID)
    {
        QueryListID = queryListID;
        Settings = settings;
        // A new identifier is made per construction, so two definitions built from the same row
        // still get different QueryID values.
        QueryID = Guid.NewGuid();
    }

    public Row Settings { get; }
    public Guid QueryID { get; }

    /// <summary>
    /// The name is required, unlike every other field here, which defaults to null when no synonym
    /// matches.
    /// </summary>
    public string QueryName => Settings.GetRequiredValue<string>(
        new SynonymSet("Name", "Query Name"), true
    );

    public string? QueryNameRaw => Settings.GetOptionalValue<string?>(
        new SynonymSet("Name", "Query Name"), null, false
    );

    public string? Description => Settings.GetOptionalValue<string?>(
        new SynonymSet("Description"), null, true
    );

    public string? DescriptionRaw => Settings.GetOptionalValue<string?>(
        new SynonymSet("Description"), null, false
    );

    public string? QueryText => Settings.GetOptionalValue<string?>(
        new SynonymSet("Query Text", "Query"), null, true
    );

    public string? QueryTextRaw => Settings.GetOptionalValue<string?>(
        new SynonymSet("Query Text", "Query"), null, false
    );

    public string? DataSourceName => Settings.GetOptionalValue<string?>(
        new SynonymSet("Data Source", "Data Source Name"), null, true
    );

    public string? DataSourceNameRaw => Settings.GetOptionalValue<string?>(
        new SynonymSet("Data Source", "Data Source Name"), null, false
    );
}
