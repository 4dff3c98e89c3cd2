/*
 * Reads the project key for lists of tests, matched through a synonym set. Each mapping entry
 * becomes a ListOfTests that holds its name, provider, connection string and query, plus every raw
 * key/value pair as settings. A non-list value, a non-mapping entry or a field of the wrong type
 * is recorded as a problem instead of throwing. Parse must run before ListOfTests is read.
 */
using System.Collections.ObjectModel;
using OBVATO.Cat.Core.Projects.ParsedObjects;
using OBVATO.Cat.Core.Utils.Synonyms;

namespace OBVATO.Cat.Core.Projects.Providers.Yaml;

public class GetListOfTestsFromParser : Parser
{
    /// <summary>
    /// Parse fills this list and never clears it, so a second call appends the same entries again.
    /// </summary>
    private readonly List<ListOfTests> listsOfTests = new List<ListOfTests>();

    public GetListOfTestsFromParser(IDictionary<string, object> projectYaml) : base(projectYaml)
    {
    }

    public ReadOnlyCollection<ListOfTests> ListOfTests => listsOfTests.AsReadOnly();

    public override void Parse()
    {
        string? key = GetKeyIfExists(new SynonymSet("Get List of Tests from"), projectYaml);
        int listNumber = 0;

        if (key != null)
        {
            var value = projectYaml[key];
            // Only a YAML sequence is parsed. Any other value under the key is reported as a
            // problem.
            if (value is IList<object> list)
            {
                foreach (var item in list)
                {
                    listNumber++; // Just for human-readable numbering.
                    if (item is IDictionary<object, object> dictionary)
                    {
                        string context = $"Parsing entry #{listNumber} in '{key}'";
                        string? provider = GetStringFromKeyIfExists(new SynonymSet("Provider"), dictionary, typeof(string),
                            parsingProblems, context);
                        string? query = GetStringFromKeyIfExists(CatSynonym.Query, dictionary, typeof(string),
                            parsingProblems, context);
                        string? connectionString = GetStringFromKeyIfExists(CatSynonym.ConnectionString, dictionary,
                            typeof(string), parsingProblems, context);
                        string? name = GetStringFromKeyIfExists(new SynonymSet("Name"), dictionary, typeof(string),
                            parsingProblems, context);

                        // All keys are copied, including the four already read. A null key is
                        // stored as the empty string, and two keys whose text is equal make Add
                        // throw.
                        Dictionary<string, object> settings = new Dictionary<string, object>();
                        foreach (var kvp in dictionary) //Could use LINQ but this is probably more readable
                        {
                            settings.Add(kvp.Key?.ToString() ?? "", kvp.Value);
                        }

                        // A field that is missing or has the wrong type is null here, and the
                        // entry is still added.
                        listsOfTests.Add(new ParsedObjects.ListOfTests(name, provider, connectionString, query)
                        {
                            Settings = settings
                        });
                    }
                    else
                    {
                        parsingProblems.Add(
                            $"Item #{listNumber} in {key} has unexpected type: {item?.GetType().FullName}. Check the YAML syntax.");
                    }
                }
            }
            else
            {
                string docUrl = "https://docs.example/reference/project-file/lists/";
                parsingProblems.Add($"""
                                     The key '{key}' contains unexpected type ({value?.GetType().Name}). List is expected.{Environment.NewLine}Documentation: {docUrl}
                                     """);
            }
        }
    }
}
