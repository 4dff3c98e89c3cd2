/*
 * Walks two providers in parallel, one row at a time, checking that every row of the second
 * provider appears in the first with equal values. The walk relies on both row streams being in
 * ascending key order. Second-side rows with no matching key are recorded as MissingInFirst,
 * matched keys with differing columns are recorded as value mismatches, and rows found only in the
 * first provider are skipped. The walk stops when either the error limit is reached or one of the
 * end-of-data cases applies. The result matches only when no error was collected.
 */
using System;
using System.Linq;

using Serilog;

using OBVATO.Cat.Core.Providers;
using OBVATO.Cat.Core.Expectations.Utils.SetsComparison;
using OBVATO.Cat.Core.Exceptions;

namespace OBVATO.Cat.Core.Expectations.Contains.Utils;

internal class ContainsKeyComparator
{
    private readonly Provider firstProvider;
    private readonly Provider secondProvider;
    private readonly ValueComparatorSettings valueComparatorSettings;
    private readonly int maximumErrorsLogged;
    private readonly short maximumSampleColumnLength;
    private readonly string keyColumnNames;
    private readonly IKeyColumnsLocator keyColumnsLocator;
    private readonly IKeyComparator keyComparator;
    private readonly ILogger logger;

    public ContainsKeyComparator(Provider firstProvider,
                                        Provider secondProvider,
                                        ValueComparatorSettings valueComparatorSettings,
                                        int maximumErrorsLogged,
                                        short maximumSampleColumnLength,
                                        string keyColumnNames,
                                        ILogger logger,
                                        IKeyColumnsLocator keyColumnsLocator,
                                        IKeyComparator keyComparator)
    {
        this.firstProvider = firstProvider;
        this.secondProvider = secondProvider;
        this.valueComparatorSettings = valueComparatorSettings;
        this.maximumErrorsLogged = maximumErrorsLogged;
        this.maximumSampleColumnLength = maximumSampleColumnLength;
        this.keyColumnNames = keyColumnNames;
        this.keyColumnsLocator = keyColumnsLocator;
        this.keyComparator = keyComparator;
        this.logger = logger;
    }

    public SetsComparisonResult Compare()
    {
        // Column names from both sides are used to resolve the key columns by name.
        var firstProviderColumns = firstProvider.Columns.Select(c => c.ColumnName).ToArray();

        var secondProviderColumns = secondProvider.Columns.Select(c => c.ColumnName).ToArray();

        var keyColumnsLocation = keyColumnsLocator.Locate(firstProviderColumns, secondProviderColumns, keyColumnNames);

        var keyNames = string.Join(", ", keyColumnsLocation.FirstSetKeyNames.Select(n => "'" + n + "'"));

        logger.Verbose($"Checking subset using key. Key was resolved to: {keyNames}");

        // The collection receives the raw maximumErrorsLogged, while the loop limit below uses the
        // adjusted value.
        var output = new ErrorCollection(new ErrorCollectionSettings(firstProvider.Headers,
                                                                     secondProvider.Headers,
                                                                     maximumErrorsLogged,
                                                                     maximumSampleColumnLength,
                                                                     firstProvider.Headers.Length,
                                                                     keyColumnNames,
                                                                     keyColumnsLocation));

        // A limit of 0 becomes 1, so the walk still stops at the first error and can report
        // failure. For example, 0 stops after one error, and 5 stops after five.
        var maximumErrorsLoggedAdjusted = maximumErrorsLogged == 0 ? 1 : maximumErrorsLogged;

        // Each provider is advanced once so that CurrentData holds its first row before any
        // comparison.
        firstProvider.Read();

        secondProvider.Read();

        // Two empty sets count as a match.
        if (firstProvider.IsOutOfRows && secondProvider.IsOutOfRows)
        {
            output.SetScanAsCompleted(false);
            return new SetsComparisonResult(true, output, keyColumnsLocation);
        }

        while (output.Count < maximumErrorsLoggedAdjusted)
        {
            // Both sides are exhausted: every second-side row was accounted for.
            if (firstProvider.IsOutOfRows && secondProvider.IsOutOfRows)
            {
                output.SetScanAsCompleted(false);
                break;
            }
            else if (!firstProvider.IsOutOfRows && secondProvider.IsOutOfRows)
            {
                // The second side is exhausted while the first still has rows; leftover first-side
                // rows are allowed in a superset, so the walk ends.
                output.SetScanAsCompleted(true);
                break;
            }
            else if (firstProvider.IsOutOfRows && !secondProvider.IsOutOfRows)
            {
                // The first side is exhausted, so every remaining second-side row is missing; one
                // is recorded per iteration until the limit or the end of the rows.
                var keys = GetKeyValues(secondProvider, keyColumnsLocation);
                
                output.Add(DifferenceType.MissingInFirst, secondProvider.CurrentData, keys);
                
                secondProvider.Read();
                
                continue;
            }
            else if (!firstProvider.IsOutOfRows && !secondProvider.IsOutOfRows)
            {
                // The key comparison decides which side advances, as in a merge of two sorted
                // lists.
                var comparisonResult = keyComparator.Compare(firstProvider.CurrentData, secondProvider.CurrentData, keyColumnsLocation.KeyPositions);

                if (comparisonResult == KeyComparisonResult.BothHaveSameKey)
                {
                    // Keys are equal, so the rows are compared column by column; any mismatching
                    // column indexes make the pair an error.
                    var indexesOfMismatches = RowsComparator.GetIndexesOfNonMatchingColumns(firstProvider.CurrentData, secondProvider.CurrentData, valueComparatorSettings);

                    var dataDifferenceFound = indexesOfMismatches.Length > 0;

                    if (dataDifferenceFound)
                    {
                        var keys = GetKeyValues(firstProvider, keyColumnsLocation);

                        output.Add(firstProvider.CurrentData, secondProvider.CurrentData, keys, indexesOfMismatches);
                    }

                    // Both sides advance after a key match, whether or not the values differed.
                    firstProvider.Read();
                    secondProvider.Read();
                }
                else if (comparisonResult == KeyComparisonResult.FirstHasHigherKey)
                {
                    // The first side is already past this key. For example, if first is at key 5
                    // and second is at key 3, key 3 cannot occur later in first, so it is recorded
                    // as missing and only second advances.
                    var keys = GetKeyValues(secondProvider, keyColumnsLocation);
                    output.Add(DifferenceType.MissingInFirst, secondProvider.CurrentData, keys);
                    secondProvider.Read();
                    continue;
                }
                else if (comparisonResult == KeyComparisonResult.SecondHasHigherKey)
                {
                    // The second side is ahead, so the current first-side row has no counterpart;
                    // it is skipped without an error.
                    firstProvider.Read();
                    continue;
                }
                else
                {
                    throw CatException.Safe("Unexpected key comparison result in SetIncludes comparsion.");
                }
            }
            else
            {
                throw CatException.Safe("Unexpected situation in SetIncludes comparsion.");
            }
        }

        // When the loop ends because the error limit was reached, SetScanAsCompleted is not
        // called.
        return new SetsComparisonResult(!output.Any(), output, keyColumnsLocation);
    }

    /// <summary>
    /// Reads the values at KeyPositions from the provider's current row; the same positions are
    /// used for whichever provider is passed in.
    /// </summary>
    private static object[] GetKeyValues(Provider provider, KeyColumnsLocation keyColumnsLocation)
    {
        return keyColumnsLocation.KeyPositions.Select(pos => (provider.CurrentData[pos])).ToArray();
    }
}
