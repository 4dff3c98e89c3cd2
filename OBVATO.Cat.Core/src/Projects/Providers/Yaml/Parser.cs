/*
 * Base for the YAML section parsers. Each subclass reads the shared deserialized root mapping in
 * Parse and records problems as text instead of throwing. Static helpers find the first key that
 * matches a synonym set and return a value only when its runtime type matches. The protected
 * helpers read top-level scalar settings as integers or strings.
 */
using System.Collections.ObjectModel;
using OBVATO.Cat.Core.Utils.Synonyms;

namespace OBVATO.Cat.Core.Projects.Providers.Yaml;

public abstract class Parser
{
    //Private fields
    protected readonly IDictionary<string, object> projectYaml;
    /// <summary>
    /// This list belongs to the instance and is never cleared, so messages add up across Parse
    /// calls.
    /// </summary>
    protected readonly List<string> parsingProblems = new List<string>();

    //Constructor
    public Parser(IDictionary<string, object> projectYaml)
    {
        this.projectYaml = projectYaml;
    }

    //Abstract methods
    abstract public void Parse();

    //Public Collections
    public ReadOnlyCollection<string> ParsingProblems => parsingProblems.AsReadOnly();

    //Protected/internal helper methods
    public static string? GetKeyIfExists(SynonymSet synonymSet, IDictionary<string, object> yaml)
    {
        ArgumentNullException.ThrowIfNull(yaml);

        // The first key, in the dictionary's enumeration order, that the set contains is returned.
        // If a file uses two synonyms of the same key, that order decides which one is read.
        foreach (string key in yaml.Keys)
        {
            if (synonymSet.Contains(key.ToString()))
            {
                return key.ToString();
            }
        }

        return null;
    }

    public static string? GetStringFromKeyIfExists(SynonymSet synonymSet, IDictionary<object, object> dictionary,
        Type expectedType, List<string> parsingProblems, string context)
    {
        string? valueString = null;
        string? actualKey = GetKeyIfExists(synonymSet,
            SanitizeDictionary(
                dictionary));
        if (actualKey != null)
        {
            valueString = dictionary[actualKey]?.ToString();
            Type? actualType = dictionary[actualKey]?.GetType();
            // The type must match exactly. A null value gives a null type, so a key with no value
            // is reported and yields null.
            if (actualType != expectedType)
            {
                valueString = null;
                parsingProblems.Add(
                    $"{context}: The key '{actualKey}' has unexpected type: '{actualType?.Name}'. Expected '{expectedType.Name}'. Check the YAML syntax.");
            }
        }

        return valueString;
    }

    internal static IDictionary<string, object> SanitizeDictionary(IDictionary<object, object> dictionary)
    {
        // A key whose ToString returns null maps to "". Two keys with equal text make ToDictionary
        // throw.
        return dictionary.ToDictionary(k => k.Key.ToString() ?? "", k => k.Value);
    } 
    
    protected int? ParseRootSettingAsInt(string property, SynonymSet synonymSet)
    {
        string? key = GetKeyIfExists(synonymSet, projectYaml);

        if (key != null)
        {
            // A missing value becomes "", which fails TryParse and is reported as a problem.
            string valueString = projectYaml[key]?.ToString() ?? "";
            if (int.TryParse(valueString, out int value))
            {
                return value;
            }
            else
            {
                parsingProblems.Add(
                    $"Specified value '{valueString}' for '{property}' is not valid, integer was expected.");
            }
        }

        return null;
    }

    protected string? ParseRootSettingAsString(string property, SynonymSet synonymSet)
    {
        string? key = GetKeyIfExists(synonymSet, projectYaml);
        if (key != null)
        {
            // Null is returned both when the key is absent and when its value is null.
            return projectYaml[key]?.ToString();
        }

        return null;
    }
}
