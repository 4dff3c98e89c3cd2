/*
 * Reads the Output or Outputs key into Output records. A list gives one definition per mapping
 * entry, with File, Format, Database, Table, Procedure and Path each read as optional strings. A
 * plain string is split on commas into outputs that carry only a format. Any other value is
 * recorded as a problem. Parse must run before Outputs is read, and calling it again appends more
 * records.
 */
using System.Collections.ObjectModel;
using OBVATO.Cat.Core.Projects.ParsedObjects;
using OBVATO.Cat.Core.Utils.Synonyms;

namespace OBVATO.Cat.Core.Projects.Providers.Yaml;

public class OutputsParser : Parser
{
    //Private collections
    private readonly List<Output> outputs = new List<Output>();

    //Constructors
    public OutputsParser(IDictionary<string, object> projectYaml) : base(projectYaml)
    {
    }

    //Public collections
    public ReadOnlyCollection<Projects.ParsedObjects.Output> Outputs => outputs.AsReadOnly();

    //Public methods
    public override void Parse()
    {
        string? key = GetKeyIfExists(new SynonymSet("Output", "Outputs"), projectYaml);
        // The counter is incremented before each use, so the first definition is numbered #1.
        int outputNumber = 0;

        if (key != null)
        {
            var value = projectYaml[key];
            if (value is IList<object> list)
            {
                foreach (var item in list)
                {
                    outputNumber++; // Just for human-readable numbering.
                    // The context is built for every item but is only used when the item is a
                    // mapping.
                    string context = $"Parsing output definition # {outputNumber}";
                    if (item is IDictionary<object, object> dictionary)
                    {
                        string? file = GetStringFromKeyIfExists(new SynonymSet("File"), dictionary, typeof(string),
                            parsingProblems, context);
                        string? format = GetStringFromKeyIfExists(new SynonymSet("Format"), dictionary, typeof(string),
                            parsingProblems, context);
                        string? database = GetStringFromKeyIfExists(new SynonymSet("Database"), dictionary, typeof(string),
                            parsingProblems, context);
                        string? table = GetStringFromKeyIfExists(new SynonymSet("Table"), dictionary, typeof(string),
                            parsingProblems, context);
                        string? procedure = GetStringFromKeyIfExists(new SynonymSet("Procedure"), dictionary, typeof(string),
                            parsingProblems, context);
                        string? path = GetStringFromKeyIfExists(new SynonymSet("Path"), dictionary, typeof(string),
                            parsingProblems, context);
                        
                        // Missing or wrongly typed fields arrive as null, and the definition is
                        // added even when all six are null.
                        outputs.Add(new Output(file, format, database, table, procedure, path));
                    }
                    else
                    {
                        parsingProblems.Add(
                            $"Output definition # {outputNumber} has unexpected type: {item?.GetType().Name}");
                    }
                }
            }
            else if (value is string outputString)
            {
                // Handle cases like: Output: void, Output: json
                var outputItems = outputString.Split(",",
                    StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // For example, "json, , csv " yields two outputs, "json" and "csv", because empty
                // entries are dropped and whitespace is trimmed. An empty string yields no
                // outputs.
                foreach (var outputItem in outputItems)
                {
                    // The four positional nulls are database, table, procedure and path, in that
                    // order.
                    outputs.Add(new Output(File: null, Format: outputItem, null, null, null, null));
                }
            }
            else
            {
                // A key with no value also ends up here; because the value is null, the type name
                // in the message is empty.
                parsingProblems.Add($"The node '{key}' has unexpected type: {value?.GetType().Name}.");
            }
        }
    }
}
