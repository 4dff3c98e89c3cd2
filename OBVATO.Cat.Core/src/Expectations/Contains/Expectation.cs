/*
 * Runs a "contains" check between two query results: it builds one provider per query, sorts both
 * by the key when SortData is set, and hands them to a SetsComparator. The comparator is told
 * which side must be the superset. The comparison message and pass or fail result are stored on
 * the expectation, and error telemetry is applied when the comparison returns errors. Any
 * exception marks the scan as incomplete and is rethrown. Row counts are recorded in a finally
 * block, so they are set whether the comparison succeeds or fails.
 */
using System;

using Serilog;

using OBVATO.Cat.Core.Providers;
using OBVATO.Cat.Core.Executors;
using OBVATO.Cat.Core.Telemetry.Events;
using OBVATO.Cat.Core.Expectations.Utils;
using OBVATO.Cat.Core.Expectations.Utils.SetsComparison;
using OBVATO.Cat.Core.Expectations.Contains.Utils;

namespace OBVATO.Cat.Core.Expectations.Contains;

public class Expectation(ExpectationSettings testSettings,
                         IProviderFactory providerFactory,
                         string context,
                         ILogger logger,
                         IConnectionManager? connectionManager,
                         SetsSchemaComparator setsSchemaComparator,
                         IKeyColumnsLocator keyColumnsLocator,
                         IKeyComparator keyComparator)
                                : SetsComparisonExpectation(testSettings, providerFactory, context, logger, connectionManager)
{
    readonly SetsSchemaComparator  setsSchemaComparator = setsSchemaComparator;
    readonly IKeyColumnsLocator keyColumnsLocator = keyColumnsLocator;
    readonly IKeyComparator keyComparator = keyComparator;

    /// <summary>
    /// Throws if the settings object is not this namespace's Settings type, so Execute fails before
    /// any provider is created.
    /// </summary>
    Settings SetIncludesSettings => ExpectationSettings as Settings ?? throw new Exception("Unexpected type: " + typeof(ExpectationSettings).FullName);

    public override void Execute()
    {
        var firstProvider = GetProvider("first", SetIncludesSettings.FirstDataSource, SetIncludesSettings.FirstQuery, ConnectionSlot.FirstQuery);

        var secondProvider = GetProvider("second", SetIncludesSettings.SecondDataSource, SetIncludesSettings.SecondQuery, ConnectionSlot.SecondQuery);

        // These copies are taken before sorting, because TrySortProviders takes the providers by
        // ref and may replace them; the row counts below are read from these copies.
        var firstUnsortedProvider = firstProvider;
        var secondUnsortedProvider = secondProvider;

        try
        {            
            if (SetIncludesSettings.SortData)
            {
                // Sorting uses its own lenient KeyComparator, while the comparison itself uses the
                // injected keyComparator.
                TrySortProviders(ref firstProvider, ref secondProvider, SetIncludesSettings.Key, keyColumnsLocator, new KeyComparator(KeyComparisonMode.Lenient));
            }

            var setsComparator = new SetsComparator(setsSchemaComparator, logger, keyColumnsLocator, keyComparator);

            var result = setsComparator.CompareSets(firstProvider: firstProvider,
                                       secondProvider: secondProvider,
                                       valueComparatorSettings: SetIncludesSettings.ValueComparatorSettings,
                                       maximumErrorsLogged: SetIncludesSettings.MaximumErrorsLogged,
                                       maximumSampleColumnLength: SetIncludesSettings.MaximumSampleColumnLength,
                                       keyColumnName: SetIncludesSettings.Key,
                                       superSetQuerySide: SetIncludesSettings.SuperSetQuerySide);

            Message = result.Message;
            
            // The result depends only on SetsMatch; the message is stored above in either case.
            TestResult = result.SetsMatch ? TestResult.Passed : TestResult.Failed;
            
            if (result.Errors is not null)
            {
                // Telemetry is skipped when the comparison returns no error collection.
                ApplyComparisonTelemetry(result.Errors);
            }
        }
        catch 
        {
            // A plain throw keeps the original stack trace after the scan is flagged as
            // incomplete.
            Scan = ScanOutcome.Incomplete;
            throw;
        }
        finally
        {
            // Runs on success and on failure, so the counts show how far each query got before an
            // exception.
            FirstRowsRead = firstUnsortedProvider.RowsRead;
            SecondRowsRead = secondUnsortedProvider.RowsRead;
        }        
    }
}
