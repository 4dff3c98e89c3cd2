/*
 * Deserializes a project file's YAML into a root mapping and runs six section parsers over it in a
 * fixed order. It collects their problem messages and assembles a ParsedProject. The results are
 * stored on the instance as well as returned, so ParsedProject and ParsingProblems reflect the
 * most recent successful call.
 */
using System.Collections.ObjectModel;
using System.Dynamic;
using OBVATO.Cat.Core.Projects.ParsedObjects;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace OBVATO.Cat.Core.Projects.Providers.Yaml;

public class ProjectFileParser : IProjectFileParser
{
    //Private fields
    private readonly List<string> problems = new List<string>();

    //Public methods
    public (ParsedProject? parsedProject,
        ReadOnlyCollection<string> parsingProblems) ParseAndValidate(
            string yamlText)
    {
        // Deserialization runs before Clear, so invalid YAML throws while the previous call's
        // problems and ParsedProject remain in place.
        IDictionary<string, object> projectYaml = ParseAsDictionary(yamlText);
        problems.Clear();

        GetListOfDataSourcesFromParser dsListParser = new GetListOfDataSourcesFromParser(projectYaml);
        GetListOfTestsFromParser testListParser = new GetListOfTestsFromParser(projectYaml);
        GetListOfQueriesFromParser queryListParser = new GetListOfQueriesFromParser(projectYaml);
        DataSourcesAndTestsAndQueriesParser dataSourcesAndTestsAndQueriesParser =
            new DataSourcesAndTestsAndQueriesParser(projectYaml);
        RootScalarSettingsParser rootScalarSettingsParser = new RootScalarSettingsParser(projectYaml);
        OutputsParser outputParser = new OutputsParser(projectYaml);

        // Each parser receives the same dictionary. The array order sets the order of the
        // collected messages.
        var parsers = new Parser[]
            { dsListParser, testListParser, queryListParser, dataSourcesAndTestsAndQueriesParser, rootScalarSettingsParser, outputParser };

        foreach (Parser parser in parsers)
        {
            parser.Parse();
            // Problems are gathered on the instance, emptied at the start of each file.
            problems.AddRange(parser.ParsingProblems);
        }

        // Problems do not stop construction: a ParsedProject is built whenever deserialization
        // succeeds, and judging the problems is left to the caller.
        ParsedProject = new ParsedProject(dsListParser.ListOfDataSources,
            testListParser.ListOfTests, queryListParser.ListOfQueries,
            dataSourcesAndTestsAndQueriesParser.DataSources,
            dataSourcesAndTestsAndQueriesParser.Tests,
            dataSourcesAndTestsAndQueriesParser.Queries,
            rootScalarSettingsParser.RootScalarSettings, outputParser.Outputs);

        return (ParsedProject, ParsingProblems);
    }

    public ReadOnlyCollection<string> ParsingProblems => problems.AsReadOnly();

    public ParsedProject? ParsedProject { get; private set; }

    public static IDictionary<string, object> ParseAsDictionary(string yamlText)
    {
        var deserializer = new DeserializerBuilder()
            .WithNamingConvention(PascalCaseNamingConvention.Instance)
            .Build();

        // A null deserialization result is turned into an exception.
        var yamlObject = deserializer.Deserialize<ExpandoObject>(yamlText) ??
                         throw new Exception("The project file does NOT contain valid YAML.");
        // ExpandoObject implements IDictionary<string, object>, so the root mapping is exposed
        // with string keys.
        IDictionary<string, object> projectYaml = yamlObject ?? throw new Exception("Failed to convert YAML to a dictionary. Check YAML syntax.");
        return projectYaml;
    }
}
