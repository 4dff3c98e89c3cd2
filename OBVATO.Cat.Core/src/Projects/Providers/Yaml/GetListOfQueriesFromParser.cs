/*
 * Parses the sequence under "Get List of Queries from" into ListOfQueries objects, one per mapping
 * item. Each carries a provider, query, connection string, name and the full raw entry as
 * Settings. Errors are collected rather than thrown: a value that is not a sequence gives one
 * message and no results. Each item that is not a mapping gives its own message, and the loop
 * moves on. Results accumulate across Parse calls.
 */
using OBVATO.Cat.Core.Projects.ParsedObjects;
using OBVATO.Cat.Core.Utils.Synonyms;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace OBVATO.Cat.Core.Projects.Providers.Yaml;

public class GetListOfQueriesFromParser : Parser
{
    /// <summary>
    /// Backing list for ListOfQueries; Parse only appends to it and nothing clears it.
    /// </summary>
    readonly List<ListOfQueries> listsOfQueries = new List<ListOfQueries>();


    public GetListOfQueriesFromParser(IDictionary<string, object> projectYaml) : base(projectYaml)
    {
    }

    public ReadOnlyCollection<ListOfQueries> ListOfQueries
    {
        get { return listsOfQueries.AsReadOnly(); }
    }

    public override void Parse()
    {
        var key = GetKeyIfExists(new SynonymSet("Get List of Queries from"), projectYaml);

        // Starts at zero and is raised for every item, valid or not. With items [map, "text",
        // map], the string is reported as item #2.
        int itemNumber = 0;

        if (key != null)
        {
            var listOfObjects = projectYaml[key];
            var typedListOfObjects = listOfObjects as IList<object>;

            if (typedListOfObjects != null)
            {
                foreach (var listItem in typedListOfObjects)
                {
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
                        // The raw copy repeats the keys already read into the four fields and
                        // leaves any other keys reachable through Settings. Null keys map to "",
                        // and duplicate key texts would make Add throw.
                        foreach (var setting in listItemDict)
                        {
                            settings.Add(setting.Key?.ToString() ?? "", setting.Value);
                        }

                        var queryList = new ListOfQueries(name, provider, connectionString, query)
                        {
                            Settings = settings
                        };

                        listsOfQueries.Add(queryList);
                    }
                    else
                    {
                        parsingProblems.Add($"Item #{itemNumber} in {key} has unexpected type: {listItem?.GetType().FullName}. Check the YAML syntax.");
                    }
                }
            }
            else
            {
                // The message names the runtime type of the value, left blank for a null value,
                // and refers to the lists reference page.
                string documentation = "https://docs.example/reference/project-file/lists/";
                parsingProblems.Add($"The key '{key}' contains unexpected type ({listOfObjects?.GetType().Name}). " +
                                   $"List is expected." + System.Environment.NewLine +
                                   $"Documentation: {documentation}");
            }
        }
    }
}
