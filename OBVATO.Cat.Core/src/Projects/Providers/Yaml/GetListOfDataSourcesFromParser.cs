/*
 * Reads the sequence under the "Get List of Data Sources from" key and turns each mapping entry
 * into a ListOfDataSources. Each one carries a provider, query, connection string, name and a copy
 * of every raw setting. Problems go to parsingProblems instead of being thrown. A value that is
 * not a sequence adds one message and no entries, and each item that is not a mapping adds a
 * message and is skipped. Parse only appends, so calling it twice doubles the entries.
 */
using OBVATO.Cat.Core.Projects.ParsedObjects;
using OBVATO.Cat.Core.Utils.Synonyms;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace OBVATO.Cat.Core.Projects.Providers.Yaml;

public class GetListOfDataSourcesFromParser : Parser
{
    /// <summary>
    /// Filled only by Parse and exposed through a read-only wrapper.
    /// </summary>
    readonly List<ListOfDataSources> listsOfDataSources = new List<ListOfDataSources>();
    public GetListOfDataSourcesFromParser(IDictionary<string, object> projectYaml) : base(projectYaml)
    {
    }

    /// <summary>
    /// Returns a live read-only view, so entries added by a later Parse call also appear in a view
    /// taken earlier.
    /// </summary>
    public ReadOnlyCollection<ListOfDataSources> ListOfDataSources
    {
        get { return listsOfDataSources.AsReadOnly(); }
    }

    public override void Parse()
    {
        var key = GetKeyIfExists(new SynonymSet("Get List of Data Sources from"), projectYaml);

        int itemNumber = 0;

        if (key != null)
        {
            var listOfObjects = projectYaml[key];
            var typedListOfObjects = listOfObjects as IList<object>;

            if (typedListOfObjects != null)
            {
                foreach (var listItem in typedListOfObjects)
                {
                    // The count is raised before the type check, so messages give the 1-based
                    // position in the YAML list. For example, the third item is reported as #3
                    // even when the first two were skipped.
                    itemNumber++;
                    var listItemDict = listItem as IDictionary<object,object>;

                    if (listItemDict != null)
                    {
                        string parsingPlace = $"Parsing entry #{itemNumber} in '{key}'";
                        var provider = GetStringFromKeyIfExists(new SynonymSet("Provider"), listItemDict, typeof(string), parsingProblems, parsingPlace);
                        var query = GetStringFromKeyIfExists(CatSynonym.Query, listItemDict, typeof(string), parsingProblems, parsingPlace);
                        var connectionString = GetStringFromKeyIfExists(CatSynonym.ConnectionString, listItemDict, typeof(string), parsingProblems, parsingPlace);
                        var name = GetStringFromKeyIfExists(new SynonymSet("Name"), listItemDict, typeof(string), parsingProblems, parsingPlace);
                        var settings = new Dictionary<string, object>();
                        // Settings holds every key of the entry, including the four read above.
                        // Keys become strings and a null key becomes "", so two keys with the same
                        // text would make Add throw.
                        foreach (var setting in listItemDict)
                        {
                            settings.Add(setting.Key?.ToString() ?? "", setting.Value);
                        }

                        var listOfDataSources = new ListOfDataSources(name, provider, connectionString, query)
                        {
                            Settings = settings
                        };

                        listsOfDataSources.Add(listOfDataSources);
                    }
                    else
                    {
                        parsingProblems.Add($"Item #{itemNumber} in {key} has unexpected type: {listItem?.GetType().FullName}. Check the YAML syntax.");
                    }
                }
            }
            else
            {
               string documentation = "https://docs.example/reference/project-file/lists/";
               parsingProblems.Add($"The key '{key}' contains unexpected type ({listOfObjects?.GetType().Name}). " +
                                   $"List is expected." + System.Environment.NewLine +
                                   $"Documentation: {documentation}");
            }
        }
    }
}
