/*
 * Reads the named sets section of the project YAML, found by its synonyms, into a list of name,
 * data source name and query records exposed read-only. Each list item must be a mapping. Wrong
 * shapes are recorded as parsing problems rather than thrown, and an absent section leaves the
 * list empty.
 */
using OBVATO.Cat.Core.Providers;
using OBVATO.Cat.Core.Providers.Yaml;
using OBVATO.Cat.Core.Utils.Synonyms;
using Serilog;
using System.Collections;
using System.Collections.ObjectModel;

namespace OBVATO.Cat.Core.Projects.Providers.Yaml
{
    public class NamedSetsParser : Parser
    {
        private readonly List<ParsedObjects.NamedSet> namedSets = new List<ParsedObjects.NamedSet>();

        public NamedSetsParser(IDictionary<string, object> projectYaml) : base(projectYaml)
        {
        }


        public ReadOnlyCollection<ParsedObjects.NamedSet> NamedSets => namedSets.AsReadOnly();

        public override void Parse()
        {
            string key = GetKeyIfExists(new SynonymSet("Named Sets"), projectYaml);
            // One-based position of the current item, counted for every item including those of
            // the wrong type, so that messages point at the right entry.
            int entryNumber = 0;

            if (key is not null)
            {
                var namedSetsList = projectYaml[key];
                if (namedSetsList is IList<Object> namedSetsListAsList)
                {
                    foreach (Object item in namedSetsListAsList)
                    {
                        entryNumber++;
                        if (item is IDictionary<Object, Object> namedSetDictionary)
                        {
                            var logMessagePrefix = $"Parsing entry #{entryNumber} in '{key}'";
                            string name = GetStringFromKeyIfExists(new SynonymSet("Name"), namedSetDictionary, typeof(string), parsingProblems, logMessagePrefix);
                            // The data source may be written as either 'Data Source Name' or 'Data
                            // Source'.
                            string dataSourceName = GetStringFromKeyIfExists(new SynonymSet("Data Source Name", "Data Source"), namedSetDictionary, typeof(string), parsingProblems, logMessagePrefix);
                            string query = GetStringFromKeyIfExists(CatSynonym.Query, namedSetDictionary, typeof(string), parsingProblems, logMessagePrefix);
                            // The record is added with whatever the three lookups returned;
                            // nothing here checks those values first.
                            namedSets.Add(new ParsedObjects.NamedSet(name, dataSourceName, query));
                        }
                        else
                        {
                            parsingProblems.Add($"Item #{entryNumber} in {key} has unexpected type: {item?.GetType().FullName}. Check the YAML syntax.");
                        }
                    }
                }
                else
                {
                    string link = "https://docs.product.example/docs/help/project-files/generate-tests/";
                    // A section that is not a list, for example a single mapping, is reported
                    // together with the type found, and no entries are read.
                    parsingProblems.Add($"The key '{key}' contains unexpected type ({namedSetsList?.GetType().Name}). " +
                        $"List is expected.{Environment.NewLine}Documentation: {link}");
                }
            }
        }
    }
}
