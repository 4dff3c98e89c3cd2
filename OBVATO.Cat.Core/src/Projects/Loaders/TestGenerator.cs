/*
 * Expands test templates into concrete tests inside the project. For each template it checks that
 * Metadata names a project query whose data source is known, then runs that query through the
 * command executor. It next removes tests previously generated from the same template and adds one
 * TestDefinition per result row, with %column% placeholders in string settings replaced by that
 * row's values. Each template yields a result item carrying a count, timing and any exception.
 * ErrorAction.Stop rethrows the first failure, while other actions continue with the next
 * template.
 */
using Serilog;
using OBVATO.Cat.Core.Exceptions;
using OBVATO.Cat.Core.Expectations;
using OBVATO.Cat.Core.Expectations.Utils;
using OBVATO.Cat.Core.Providers;
using OBVATO.Cat.Core.Utils.Synonyms;
using System.Data;
using System.Linq;

namespace OBVATO.Cat.Core.Projects.Loaders;

public class TestGenerator : ITestGenerator
{
    private readonly ILogger logger;
    private readonly ICommandExecutor commandExecutor;

    public TestGenerator(ILogger logger, ICommandExecutor commandExecutor)
    {
        this.logger = logger;
        this.commandExecutor = commandExecutor;
    }

    /// <inheritdoc />
    public IEnumerable<TestGeneratorResultItem> GenerateTests(Project project, IEnumerable<TestDefinition> testTemplates, ErrorAction errorAction = ErrorAction.Stop)
    {
        var results = new List<TestGeneratorResultItem>();
        foreach (TestDefinition testTemplate in testTemplates)
        {
            TestGeneratorResultItem resultItem = new(testTemplate.TestDefinitionID);
            logger.Information("Going to generate tests from template '{templateName}'...", testTemplate.TestFullName);
            try
            {
                Validate(testTemplate, project, out QueryDefinition query, out DataSourceDefinition dataSource);

                // All project data sources are passed along with the resolved one.
                CommandResult result = commandExecutor.InvokeCommand(query.QueryText, dataSource, project.DataSources);

                // A failing query is reported through result.Exception rather than thrown.
                // Wrapping it here sends it to the shared catch before any earlier generated tests
                // are removed, so those tests survive a failed run.
                if (result.Exception != null)
                {
                    throw new Exception
                    (
                        $"Failed to generate tests from template '{testTemplate.TestFullName}.'\n" +
                        $"The query failed with error.\n"
                        + result.Exception.Message,
                        result.Exception
                    );
                }
                // clean preexisting tests
                foreach (TestDefinition existingTest in project.Tests.Where
                (
                    t => t.TestTemplateID == testTemplate.TestDefinitionID
                ).ToArray())
                {
                    // The matches were copied with ToArray first, so removing them does not alter
                    // the sequence being enumerated.
                    project.Tests.Remove(existingTest);
                }

                long counter = 0;
                foreach (DataRow row in result.Data.Rows)
                {
                    // One new row per result row; every template setting is copied into it,
                    // including Metadata.
                    Row testRow = new(string.Empty);
                    foreach (KeyValuePair<string, object?> templateColumn in testTemplate.Settings)
                    {
                        object? value = templateColumn.Value;
                        if (value != null)
                        {
                            if (value is string stringValue)
                            {
                                string substitutedValue = Environment.ExpandEnvironmentVariables(stringValue);
                                // Environment variables are expanded before column placeholders,
                                // so a %NAME% that is both a defined variable and a column takes
                                // the variable's value. Example: "%Table%" with column Table =
                                // "Orders" becomes "Orders"; the match is case-sensitive.
                                foreach (DataColumn column in row.Table.Columns)
                                {
                                    // DBNull and null both become an empty string; other values
                                    // use ToString.
                                    object? columnValue = row[column.ColumnName];
                                    if (columnValue == DBNull.Value)
                                        columnValue = "";
                                    else
                                        columnValue = columnValue?.ToString() ?? "";
                                    substitutedValue = substitutedValue.Replace(
                                        "%" + column.ColumnName + "%", $"{columnValue}");
                                }

                                // Only a string that actually changed replaces the template value;
                                // non-string and null values are copied as they are.
                                if (substitutedValue != value?.ToString())
                                    value = substitutedValue;
                            }
                        }

                        testRow.Add(templateColumn.Key, value);
                    }

                    // The template's ID is stored on each generated test; it is what the cleanup
                    // step matches on the next run.
                    project.Tests.Add(new TestDefinition(testRow, testTemplate.TestListID, query.QueryID, testTemplate.TestDefinitionID));
                    counter++;
                }

                // Set only on success; after a failure NumberOfTests stays null.
                resultItem.NumberOfTests = counter;
            }
            catch (Exception ex)
            {
                resultItem.Exception = ex;
                // With Stop the exception propagates once the finally block has recorded the item,
                // so the caller gets the exception, not the list.
                if (errorAction == ErrorAction.Stop)
                {
                    throw;
                }
            }
            finally
            {
                // Runs on success and on failure alike, so every template ends up with an entry
                // and a finish time.
                resultItem.FinishedOn = DateTime.Now;
                results.Add(resultItem);
            }
        }
        return results;
    }

    private static void Validate(TestDefinition testTemplate, Project project, out QueryDefinition query, out DataSourceDefinition dataSource)
    {
        // MetadataRaw is checked before Metadata, so an absent value and a value that resolves to
        // blank get different messages.
        if (string.IsNullOrWhiteSpace(testTemplate.MetadataRaw))
        {
            throw new InvalidOperationException($"Cannot generate tests from template '{testTemplate.TestFullName}'. \nThe 'Metadata' property is not provided. \nIt must correspond to name of a query defined in the project.");
        }

        if (string.IsNullOrWhiteSpace(testTemplate.Metadata))
        {
            throw new InvalidOperationException($"Cannot generate tests from template '{testTemplate.TestFullName}'.\nThe 'Metadata' property is using a variable that resolved to an empty string. \nThe value of Metadata must be  name of a query defined in the project.");
        }

        // The first query whose name matches by NameMatching.Same is used.
        query = project.Queries.FirstOrDefault(q => NameMatching.Same(q.QueryName, testTemplate.Metadata));
        if (query == null)
        {
            string availableQueries = string.Join(", ", project.Queries.Select(q => $"'{q.QueryName}'"));
            string message = $"Cannot generate tests from template '{testTemplate.TestFullName}'.\nThe query name provided in 'Metadata' property is unknown: {testTemplate.Metadata}\n";
            if (string.IsNullOrWhiteSpace(availableQueries))
                message += "You did not define any queries in your project.";
            else
                message += "You only have these queries defined: " + availableQueries;

            throw new InvalidOperationException(message);
        }

        // A null DataSourceName is searched as ""; the list of known names is built beforehand so
        // it can go into the error message.
        var dataSourceName = query.DataSourceName ?? "";
        var available = string.Join(", ", DataSourceResolver.KnownNames(project.DataSources).Select(name => $"'{name}'"));
        dataSource = DataSourceResolver.Find(project.DataSources, dataSourceName);
        if (dataSource == null)
        {
            throw new InvalidOperationException($"Cannot generate tests from template '{testTemplate.TestFullName}'.\nThe query '{query.QueryName}' is referencing unknown data source: '{dataSourceName}'.\nOnly these data sources are defined: {available}.");
        }
    }
}
