/*
 * Reads every test list through a provider and sorts the rows: a row with non-blank Metadata
 * becomes a template, and any other row becomes a plain test. Progress messages are published at
 * the start, after each list and at the end. Each list may first get a prepared data source
 * connection, and its provider and preparation are released even on failure. A failure in any list
 * stops loading with a CatException naming that list.
 */
using Serilog;
using OBVATO.Cat.Core.Events;
using OBVATO.Cat.Core.Events.Messages;
using OBVATO.Cat.Core.Executors.Initializers;
using OBVATO.Cat.Core.Exceptions;
using OBVATO.Cat.Core.Projects.Lists;
using OBVATO.Cat.Core.Providers;
using OBVATO.Cat.Core.Utils.Synonyms;

namespace OBVATO.Cat.Core.Projects.Loaders;

public class TestLoader : ITestLoader
{
    private readonly IProviderFactory providerFactory;
    private readonly IDataSourceInitializerProvider dataSourceInitializerProvider;
    private readonly ILogger logger;
    private readonly IEventAggregator eventAggregator;

    public TestLoader(IProviderFactory providerFactory, IDataSourceInitializerProvider dataSourceInitializerProvider, ILogger logger, IEventAggregator eventAggregator)
    {
        this.providerFactory = providerFactory;
        this.dataSourceInitializerProvider = dataSourceInitializerProvider;
        this.logger = logger;
        this.eventAggregator = eventAggregator;
    }

    public IEnumerable<TestDefinition> Load(IEnumerable<TestList> testLists, out IEnumerable<TestDefinition> testTemplates)
    {
        // Count() is called again for each progress message besides the foreach, so testLists must
        // yield the same items each time it is enumerated.
        eventAggregator.PublishMessage(new ProgressMessage(this, $"Loading tests.", false, 0, testLists.Count()));
        List<TestDefinition> templateDefinitions = new();
        List<TestDefinition> testDefinitions = new();
        int currentTestListIndex = 0;

        foreach (TestList testList in testLists)
        {
            // Order is 1-based and set before reading, so FullName in logs and errors already
            // shows it.
            testList.Order = currentTestListIndex + 1;
            currentTestListIndex++;
            logger.Debug("Loading tests from test list: {@testList}", testList);
            string context = $"Loading tests from list {testList.FullName}.";
            Provider? testProvider = null;
            ListSourcePreparation? listSourcePreparation = null;
            try
            {
                listSourcePreparation = ListSourcePreparation.Prepare(testList.Settings, testList.ProviderNameAndVersion, dataSourceInitializerProvider, logger);
                // When Prepare returns null the provider gets no data source name or connection
                // manager; otherwise it uses the prepared ones with the FirstQuery connection
                // slot.
                testProvider = listSourcePreparation == null
                    ? providerFactory.GetProvider(testList.ProviderNameAndVersion, context, testList.Settings, dataSourceName: null, connectionManager: null)
                    : providerFactory.GetProvider(testList.ProviderNameAndVersion, context, testList.Settings, listSourcePreparation.Name, listSourcePreparation.ConnectionManager, Executors.ConnectionSlot.FirstQuery);

                int testCounter = 0;
                int rowCounter = 0;
                while (testProvider.Read())
                {
                    rowCounter++;
                    // The row number is appended directly to the list context, e.g. "...Reading
                    // row # 3.", to locate a failing row.
                    testProvider.Context = context + $"Reading row # {rowCounter}.";
                    // A null current row becomes a CatException with no message, which the catch
                    // below wraps.
                    Row testRow = testProvider.GetCurrentRow() ?? throw new CatException();
                    // The returned TestName is discarded; only the call's own effect matters here.
                    testRow.GetRequiredValue<string>(ReservedNames.TestName);
                    string testTypeName = testRow.GetRequiredValue<string>(ReservedNames.Expectation);
                    testTypeName = TranslateExpectationName(testTypeName);
                    // Metadata defaults to null; a null or whitespace value means a plain test.
                    string? templateNameVariable = testRow.GetOptionalValue<string>(ReservedNames.Metadata, null);
                    // Query and template IDs are null here, unlike tests produced by the
                    // generator.
                    TestDefinition testDefinition = new(testRow, testList.TestListID, null, null);
                    if (string.IsNullOrWhiteSpace(templateNameVariable))
                    {
                        testDefinitions.Add(testDefinition);
                    }
                    else
                    {
                        templateDefinitions.Add(testDefinition);
                    }
                    testCounter++;
                }
                logger.Information("Loaded {testCounter} test(s) from test list {fullName} ", testCounter, testList.FullName);
                // An empty list only logs a warning; loading goes on with the next list.
                if (testCounter == 0)
                {
                    logger.Warning("List of tests {fullName} didn't return any tests! CAT expected, that your Query will return columns (TestName, Expectation, FirstQuery, FirstDataSource, ...) with some data - but no rows were returned.", testList.FullName);
                }
            }
            catch (Exception ex)
            {
                // Every exception, including CatExceptions raised for a single row, is wrapped
                // into one naming the list, and the rows already collected are discarded.
                string exceptionMessage = $"Failed to load tests from this list: {testList.FullName}.\n"
                + "Find 'Get List of Tests From' section and review Query, ConnectionString and Provider properties.";
                string briefMessage = "Failed to load tests from a test list.";
                throw new CatException(exceptionMessage, briefMessage, ex);
            }
            finally
            {
                // Both arguments may be null when Prepare or GetProvider threw.
                ListSourcePreparation.Release(testProvider, listSourcePreparation, logger);
            }
            eventAggregator.PublishMessage(new ProgressMessage(this, $"Loading tests.", false, currentTestListIndex, testLists.Count()));
        }
        // The final message sets the completed flag with the number of lists processed.
        eventAggregator.PublishMessage(new ProgressMessage(this, $"Loading tests.", true, currentTestListIndex, testLists.Count()));
        // Assigned only when every list loaded; on an exception the out value is never set.
        testTemplates = templateDefinitions;
        return testDefinitions;
    }

    /// <summary>
    /// Translate the expectation.
    /// </summary>
    /// <param name="testTypeName">Old expectation.</param>
    /// <returns>New Expectation</returns>
    /// <remarks> Remap the Old Name to A Name expected in 'OBVATO.Cat.Core.Expectations'.
    /// </remarks>
    private static string TranslateExpectationName(string testTypeName)
    {
        // Matching ignores case, e.g. "SameData" gives "ExpectSetsToMatch"; any other name comes
        // back unchanged with its original casing.
        return testTypeName.ToLower()
        switch
        {
            "samedata" => "ExpectSetsToMatch",
            "zerorows" => "ExpectSetToBeEmpty",
            "rowcount" => "ExpectSetRowCount",
            _ => testTypeName
        };
    }
}
