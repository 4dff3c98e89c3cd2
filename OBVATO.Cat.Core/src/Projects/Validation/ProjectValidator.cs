/*
 * Checks a parsed project for structural mistakes and returns each finding as a severity plus a
 * message. Any parser problems passed in come first. The checks then run in a fixed order: data
 * sources, test lists, query lists, whether outputs exist, the Threads value, and then each
 * output's target settings. All findings gather in one list that is returned as a read-only view,
 * so an empty result means no check failed.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using OBVATO.Cat.Core.Projects.ParsedObjects;

namespace OBVATO.Cat.Core.Projects.Validation;

public record struct ProjectValidationResult(Severity Severity, string Message);

public static class ProjectValidator
{
    [SuppressMessage("ReSharper", "ReplaceSubstringWithRangeIndexer")]
    public static ReadOnlyCollection<ProjectValidationResult> Validate(
        ParsedProject parsedProject,
        IEnumerable<string>? parsingProblems = null)
    {
        var problems = new List<ProjectValidationResult>();
        if (parsingProblems != null)
        {
            problems.AddRange(parsingProblems.Select(pp =>
                new ProjectValidationResult(Severity.ParsingProblem, pp)));
        }

        // Missing data sources are an error only when there is neither a list query nor a 'Data
        // Sources' key; the key's presence alone passes this check.
        if (!parsedProject.ListsOfDataSources.Any())
        {
            if (!parsedProject.DataSources.HasDataSourcesKey)
            {
                problems.Add(new ProjectValidationResult(Severity.Error,
                    "There are no data sources defined. Either use 'Data Sources:' or 'Get List of Data Sources from:'"));
            }
        }

        // The counter is incremented before the checks, so numbering in messages starts at 1 and
        // follows the list order. Each of the three properties is checked on its own, so one list
        // can yield up to three errors.
        int dataSourcesIndex = 0;
        foreach (var listOfDataSources in parsedProject.ListsOfDataSources)
        {
            dataSourcesIndex++;
            if (string.IsNullOrWhiteSpace(listOfDataSources.Provider))
            {
                problems.Add(new ProjectValidationResult(Severity.Error,
                    $"Get List of Data Sources from # {dataSourcesIndex}: 'Provider' is missing. It is an obligatory property."));
            }
            if (string.IsNullOrWhiteSpace(listOfDataSources.ConnectionString))
            {
                problems.Add(new ProjectValidationResult(Severity.Error,
                    $"Get List of Data Sources from # {dataSourcesIndex}: 'Connection String' is missing. It is an obligatory property."));
            }
            if (string.IsNullOrWhiteSpace(listOfDataSources.Query))
            {
                problems.Add(new ProjectValidationResult(Severity.Error,
                    $"Get List of Data Sources from # {dataSourcesIndex}: 'Query' is missing. It is an obligatory property."));
            }
        }

        // Applies the same rule as for data sources, with 'Tests:' as the alternative key.
        if (!parsedProject.ListsOfTests.Any())
        {
            if (!parsedProject.Tests.HasTestsKey)
            {
                problems.Add(new ProjectValidationResult(Severity.Error,
                    "There are no tests defined. Either use 'Tests:' or 'Get List of Tests from:'"));
            }
        }

        int testListsIndex = 0;
        foreach (var listOfTests in parsedProject.ListsOfTests)
        {
            testListsIndex++;
            if (string.IsNullOrWhiteSpace(listOfTests.Provider))
            {
                problems.Add(new ProjectValidationResult(Severity.Error,
                    $"Get List of Tests from # {testListsIndex}: 'Provider' is missing. It is an obligatory property."));
            }
            if (string.IsNullOrWhiteSpace(listOfTests.ConnectionString))
            {
                problems.Add(new ProjectValidationResult(Severity.Error,
                    $"Get List of Tests from # {testListsIndex}: 'Connection String' is missing. It is an obligatory property."));
            }
            if (string.IsNullOrWhiteSpace(listOfTests.Query))
            {
                problems.Add(new ProjectValidationResult(Severity.Error,
                    $"Get List of Tests from # {testListsIndex}: 'Query' is missing. It is an obligatory property."));
            }
        }

        // Query lists have no "none defined" check, only the per-list property checks.
        int queryListsIndex = 0;
        foreach (var listOfQueries in parsedProject.ListsOfQueries)
        {
            queryListsIndex++;
            if (string.IsNullOrWhiteSpace(listOfQueries.Provider))
            {
                problems.Add(new ProjectValidationResult(Severity.Error,
                    $"Get List of Queries from # {queryListsIndex}: 'Provider' is missing. It is an obligatory property."));
            }
            if (string.IsNullOrWhiteSpace(listOfQueries.ConnectionString))
            {
                problems.Add(new ProjectValidationResult(Severity.Error,
                    $"Get List of Queries from # {queryListsIndex}: 'Connection String' is missing. It is an obligatory property."));
            }
            if (string.IsNullOrWhiteSpace(listOfQueries.Query))
            {
                problems.Add(new ProjectValidationResult(Severity.Error,
                    $"Get List of Queries from # {queryListsIndex}: 'Query' is missing. It is an obligatory property."));
            }
        }
        
        // Having no outputs produces a warning, not an error.
        if (parsedProject.Outputs.Count == 0)
        {
            problems.Add(new ProjectValidationResult(Severity.Warning, "There are no outputs defined. If you want the results to persist, define them in 'Output:'"));
        }
        
        // An unset Threads falls back to "1", and environment variables in the text are expanded
        // before parsing, so a variable reference is judged by its expanded value. For example,
        // "0" parses but fails the positive check below.
        string maxThreadsString = Environment.ExpandEnvironmentVariables(parsedProject.RootScalarSettings.Threads ?? "1");
        if (!int.TryParse(maxThreadsString, out int maxThreads))
        {
            problems.Add(new ProjectValidationResult(Severity.Error, "Invalid value for 'Threads': " +
                                                                     maxThreadsString +
                                                                     ". It must be a positive integer."));
        }
        // Non-numeric text is reported once, above.
        else if (maxThreads < 1)
        {
            problems.Add(new ProjectValidationResult(Severity.Error, "Invalid value for 'Threads': " +
                                                                     maxThreadsString +
                                                                     ". It must be a positive integer."));
        }
        
        
        int outputIndex = 0;
        foreach (var output in parsedProject.Outputs)
        {
            (bool hasFile, bool hasFormat, bool hasDatabase, bool hasTable, bool hasProcedure, bool hasPath) = 
                (!string.IsNullOrWhiteSpace(output.File),
                 !string.IsNullOrWhiteSpace(output.Format),
                 !string.IsNullOrWhiteSpace(output.Database),
                 !string.IsNullOrWhiteSpace(output.Table),
                 !string.IsNullOrWhiteSpace(output.Procedure),
                 !string.IsNullOrWhiteSpace(output.Path));
            outputIndex++;
            // The else-if chain reports at most one problem per output, and the first matching
            // rule wins. For example, File plus Table without Format stops at the missing-format
            // warning, while the same output with a Format reaches the File-with-Table error.
            // Database with Format and a Table, but no File or Path, passes every earlier rule and
            // ends at the last one.
            if (!(hasFile || hasFormat || hasPath) && !hasDatabase && !hasPath)
            {
                problems.Add(new ProjectValidationResult(Severity.Error, $"Output # {outputIndex}: You must specify either 'File' or 'Database'."));
            }
            else if (hasDatabase && (hasFile || hasPath))
            {
                problems.Add(new ProjectValidationResult(Severity.Error, $"Output # {outputIndex}: You cannot specify both'File' and 'Database' in one output. Create two outputs. Use YAML list."));
            }
            else if ((hasFile || hasPath) && !hasFormat)
            {
                // The message names File when it is set, otherwise Path.
                problems.Add(new ProjectValidationResult(Severity.Warning, $"Output # {outputIndex}: Format for the output file '{output.File ?? output.Path}' was not specified."));
            }
            else if (hasDatabase && !(hasTable || hasProcedure))
            {
                problems.Add(new ProjectValidationResult(Severity.Error, $"Output # {outputIndex}: When you specify database as a target, you must also specify either 'Table' or 'Procedure'."));
            }
            else if (hasDatabase && hasTable && hasProcedure)
            {
                problems.Add(new ProjectValidationResult(Severity.Error, $"Output # {outputIndex}: When you specify database as a target, you must specify either 'Table' or 'Procedure', but not both."));
            }
            else if ((hasFile || hasPath) && (hasProcedure || hasTable))
            {
                problems.Add(new ProjectValidationResult(Severity.Error, $"Output # {outputIndex}: When you specify 'File'' as target, you cannot specify also 'Table' or 'Procedure'. Create two outputs. Use YAML list."));
            }
            else if (hasDatabase && (hasFile || hasPath || hasFormat))
            {
                problems.Add(new ProjectValidationResult(Severity.Error, $"Output # {outputIndex}: when you specify 'Database' as target, you cannot also specify 'File' or 'Format'"));
            }
        }

        return problems.AsReadOnly();
    }
}
