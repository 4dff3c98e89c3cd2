/*
 * Checks that the data sources and tests sections of the project YAML, found by their synonyms,
 * are lists, and keeps the key under which each was found. The entries themselves are not read
 * here. A section of the wrong type is recorded as a parsing problem, and an absent one leaves the
 * object created with a null key.
 */
using OBVATO.Cat.Core.Providers.Yaml;
using OBVATO.Cat.Core.Utils.Synonyms;

namespace OBVATO.Cat.Core.Projects.Providers.Yaml
{
    public class DataSourcesAndTestsParser : Parser
    {
        public ParsedObjects.DataSources DataSources { get; private set; } = new ParsedObjects.DataSources(null);
        public ParsedObjects.Tests Tests { get; set; } = new ParsedObjects.Tests(null);

        public DataSourcesAndTestsParser(IDictionary<string, object> projectYaml) : base(projectYaml)
        {
        }

        public override void Parse()
        {
            ParseDataSources();
            ParseTests();
        }

        private void ParseDataSources()
        {
            string? key = GetKeyIfExists(new SynonymSet("Data Sources"), projectYaml);
            if (key is not null)
            {
                DataSources = new ParsedObjects.DataSources(key);
                // A value that is not a list, such as a single mapping written without '-', is
                // reported, but the key is still kept.
                if (projectYaml[key] is not IList<object>)
                {
                    parsingProblems.Add($"The key '{key}' has unexpected type. It should be a list. Did you forget '-'? Check the yaml syntax.");
                }
            }
        }

        private void ParseTests()
        {
            string? key = GetKeyIfExists(new SynonymSet("Tests"), projectYaml);
            if (key is not null)
            {
                Tests = new ParsedObjects.Tests(key);
                if (projectYaml[key] is not IList<object> )
                {
                    parsingProblems.Add($"The key '{key}' has unexpected type. It should be a list. Did you forget '-'? Check the yaml syntax.");
                }
            }
        }
    }
}
