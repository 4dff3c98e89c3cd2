/*
 * Parses and validates YAML text. It returns a nullable parsed project together with a read-only
 * list of problem strings. Two properties of the same types expose these results as well.
 */
using System.Collections.ObjectModel;

namespace OBVATO.Cat.Core.Projects.Providers.Yaml;

public interface IProjectFileParser
{
    (ParsedObjects.ParsedProject? parsedProject, ReadOnlyCollection<string> parsingProblems) ParseAndValidate(string yamlText);

    ParsedObjects.ParsedProject? ParsedProject { get; }
    ReadOnlyCollection<string> ParsingProblems { get; }
}
