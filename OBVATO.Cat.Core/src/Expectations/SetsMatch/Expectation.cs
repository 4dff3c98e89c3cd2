/*
 * Runs one sets-match check: it opens a provider for each configured query, optionally replaces
 * them with key-sorted versions, passes both to the injected SetsComparator and maps its result
 * onto the test result, message and telemetry. The settings must be SetComparisonSettings, and the
 * rows read on each side are recorded whether the comparison finishes or throws.
 */
using OBVATO.Cat.Core.Executors;
using OBVATO.Cat.Core.Expectations.Utils.SetsComparison;
using OBVATO.Cat.Core.Expectations.SetsMatch.Utils;
using OBVATO.Cat.Core.Projects;
using OBVATO.Cat.Core.Providers;
using OBVATO.Cat.Core.Telemetry.Events;
using Serilog;

namespace OBVATO.Cat.Core.Expectations.SetsMatch;

public class Expectation : SetsComparisonExpectation
{
    private readonly SetsComparator setsComparator;
    private readonly IKeyColumnsLocator keyColumnsLocator;

    public Expectation(
        ExpectationSettings testSettings,
        IProviderFactory providerFactory,
        string context,
        ILogger logger,
        IConnectionManager connectionManager,
        SetsComparator setsComparator,
        IKeyColumnsLocator keyColumnsLocator)
        : base(testSettings, providerFactory, context, logger, connectionManager)
    {
        this.setsComparator = setsComparator;
        this.keyColumnsLocator = keyColumnsLocator;
    }

    /// <summary>
    /// The cast runs on every access, and settings of any other type make each use throw a plain
    /// Exception.
    /// </summary>
    private SetComparisonSettings SetsMatchSettings => ExpectationSettings as SetComparisonSettings
        ?? throw new Exception();

    public override void Execute()
    {
        var firstProvider = GetProvider("first", SetsMatchSettings.FirstDataSource, SetsMatchSettings.FirstQuery, ConnectionSlot.FirstQuery);
        var secondProvider = GetProvider("second", SetsMatchSettings.SecondDataSource, SetsMatchSettings.SecondQuery, ConnectionSlot.SecondQuery);

        // TrySortProviders takes the providers by ref and may swap them, so these copies are kept
        // for the finally block. RowsRead is then read from these originals, not from any
        // replacement.
        var firstUnsortedProvider = firstProvider;
        var secondUnsortedProvider = secondProvider;
        try
        {
            if (SetsMatchSettings.SortData)
            {
                TrySortProviders(ref firstProvider, ref secondProvider, SetsMatchSettings.Key, keyColumnsLocator, new KeyComparator(KeyComparisonMode.Lenient));
            }

            var setsComparisonResult = setsComparator.CompareSets(
                firstProvider,
                secondProvider,
                SetsMatchSettings.ValueComparatorSettings,
                SetsMatchSettings.MaximumErrorsLogged,
                SetsMatchSettings.MaximumSampleColumnLength,
                SetsMatchSettings.Key);

            if (setsComparisonResult.SetsMatch)
            {
                TestResult = TestResult.Passed;
            }
            else
            {
                TestResult = TestResult.Failed;
            }

            Message = setsComparisonResult.Message;

            // Telemetry is only applied when the comparator returned an error list.
            if (setsComparisonResult.Errors != null)
            {
                ApplyComparisonTelemetry(setsComparisonResult.Errors);
            }
        }
        catch
        {
            // The comparison did not run to completion; the outcome is that the scan is Incomplete.
            Scan = ScanOutcome.Incomplete;
            // The scan is marked Incomplete and the exception is rethrown, so the caller still
            // sees the failure and the finally block still records row counts.
            throw;
        }
        finally
        {
            // Rows read on each side.
            FirstRowsRead = firstUnsortedProvider.RowsRead;
            SecondRowsRead = secondUnsortedProvider.RowsRead;
        }
    }
}
