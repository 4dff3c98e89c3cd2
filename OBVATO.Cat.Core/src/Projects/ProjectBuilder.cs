/*
 * Converts a parsed project into a runtime Project. For data sources, tests and queries, each
 * parsed list entry becomes a list object built from a Row holding a copy of its settings. An
 * implicit list is then appended when the parsed root key for that kind exists. Output entries are
 * copied field by field into OutputDefinition, the project path is resolved into path info, and
 * the Threads value is passed through unchanged.
 */
using OBVATO.Cat.Core.Outputs;
using OBVATO.Cat.Core.Projects.Lists;
using OBVATO.Cat.Core.Projects.ParsedObjects;
using OBVATO.Cat.Core.Providers;

namespace OBVATO.Cat.Core.Projects;

/// <summary>
/// Contains the logic that converts parsed objects to runtime/functional objects.
/// </summary>
public static class ProjectBuilder
{
    /// <summary>
    /// Within each collection, lists keep the parsed order, and any implicit list comes last.
    /// </summary>
    public static Project Build(ParsedProject parsedProject, string projectPath, IProjectPathResolver projectPathResolver)
    {
        var dataSourceLists = new List<DataSourceList>();
        foreach (ParsedObjects.ListOfDataSources parsedDataSourceList in parsedProject.ListsOfDataSources)
        {
            // Every setting key/value pair is copied into a row labelled with the list kind. That
            // row is all the list constructor receives.
            var row = new Row("list of data sources");
            foreach (KeyValuePair<string, object> kvp in parsedDataSourceList.Settings)
            {
                row.Add(kvp.Key, kvp.Value);
            }

            DataSourceList item = new DataSourceList(row, false);

            dataSourceLists.Add(item);
        }

        // If there is only the root data sources key (legacy mode), we need to create the list to pass it to the Project
        if (parsedProject.DataSources.HasDataSourcesKey)
        {
            // The implicit list is built from the project path and the key name recorded by the
            // parser.
            var item = DataSourceList.GetImplicitDataSourceList(projectPath,
                parsedProject.DataSources.DataSourcesKeyName);
            dataSourceLists.Add(item);
        }

        var testLists = new List<TestList>();
        foreach (ParsedObjects.ListOfTests parsedTestList in parsedProject.ListsOfTests)
        {
            var row = new Row("list of tests");
            foreach (KeyValuePair<string, object> kvp in parsedTestList.Settings)
            {
                row.Add(kvp.Key, kvp.Value);
            }

            var item = new TestList(row, false);

            testLists.Add(item);
        }

        // If there is only the root tests key (legacy mode), we need to create the list to pass it to the Project
        if (parsedProject.Tests.HasTestsKey)
        {
            var item = TestList.GetImplicitTestList(projectPath, parsedProject.Tests.TestsKeyName);
            testLists.Add(item);
        }

        var queryLists = new List<QueryList>();
        foreach (ParsedObjects.ListOfQueries parsedQueryList in parsedProject.ListsOfQueries)
        {
            var row = new Row("list of queries");
            foreach (KeyValuePair<string, object> kvp in parsedQueryList.Settings)
            {
                row.Add(kvp.Key, kvp.Value);
            }

            var item = new QueryList(row, false);

            queryLists.Add(item);
        }

        // Queries follow the same rule as data sources and tests: a root queries key adds an
        // implicit list after the explicit ones.
        if (parsedProject.Queries.HasQueriesKey)
        {
            var item = QueryList.GetImplicitQueryList(projectPath, parsedProject.Queries.QueriesKeyName);

            queryLists.Add(item);
        }
        
        List<OutputDefinition> outputs = new List<OutputDefinition>();
        foreach (var parsedOut in parsedProject.Outputs)
        {
            // Procedure maps to StoredProcedure. Fields the parser left null stay null.
            OutputDefinition outputDefinition  = new OutputDefinition
            {
                Format = parsedOut.Format,
                Path = parsedOut.Path,
                File = parsedOut.File,
                Database = parsedOut.Database,
                Table = parsedOut.Table,
                StoredProcedure = parsedOut.Procedure
            };
            outputs.Add(outputDefinition);
        }
        
        ProjectPathInfo pathInfo = projectPathResolver.GetProjectPathInfo(projectPath);
        
        // Threads arrives as the parser's raw string or null. It is not converted to a number
        // here.
        Project project = new Project(dataSourceLists, testLists, queryLists, outputs, parsedProject.RootScalarSettings.Threads, pathInfo);
        return project;
    }
}
