/*
 * Looks up the top-level data source, test and query sections of a parsed project YAML map and
 * keeps, for each one it finds, the key spelling actually used. Each section property starts as an
 * empty object, so a missing key still leaves a usable default. A key whose value is not a YAML
 * sequence still yields the object but adds a message to parsingProblems. Parse runs the three
 * lookups in a fixed order, and none depends on another.
 */
using OBVATO.Cat.Core.Projects.ParsedObjects;
using OBVATO.Cat.Core.Utils.Synonyms;

namespace OBVATO.Cat.Core.Projects.Providers.Yaml;

public class DataSourcesAndTestsAndQueriesParser : Parser
{
    public DataSources DataSources { get; private set; } = new DataSources();

    public Tests Tests { get; set; } = new Tests();

    public Queries Queries { get; set; } = new Queries();

	public DataSourcesAndTestsAndQueriesParser(IDictionary<string, object> projectYaml) : base(projectYaml)
	{
	}

    public override void Parse()
    {
        ParseDataSources();
        ParseTests();
        ParseQueries();
    }

    private void ParseDataSources()
    {
        var key = GetKeyIfExists(new SynonymSet("Data Sources"), projectYaml);
        if (key != null)
        {
            DataSources = new DataSources(key);
            // The type check runs after the default has been replaced, so a malformed section
            // still replaces it and parsing goes on to the next section.
            if (!(projectYaml[key] is IList<object>))
            {
                parsingProblems.Add($"The key '{key}' has unexpected type. It should be a list. Did you forget '-'? Check the yaml syntax.");
            }
        }
    }

    private void ParseTests()
    {
        var key = GetKeyIfExists(new SynonymSet("Tests"), projectYaml);
        if (key != null)
        {
            Tests = new Tests(key);
            if (!(projectYaml[key] is IList<object>))
            {
                parsingProblems.Add($"The key '{key}' has unexpected type. It should be a list. Did you forget '-'? Check the yaml syntax.");
            }
        }
    }

    private void ParseQueries()
    {
        // Queries accepts a second synonym, so a section written as "Named Sets" fills Queries
        // too.
        var key = GetKeyIfExists(new SynonymSet("Queries", "Named Sets"), projectYaml);
        if (key != null)
        {
            Queries = new Queries(key);
            if (!(projectYaml[key] is IList<object>))
            {
                parsingProblems.Add($"The key '{key}' has unexpected type. It should be a list. Did you forget '-'? Check the yaml syntax.");
            }
        }
    }
}
