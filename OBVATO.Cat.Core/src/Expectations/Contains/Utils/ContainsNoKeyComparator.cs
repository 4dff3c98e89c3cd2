/*
 * Checks, without a key column, that every row of the second provider appears in the first
 * provider. It walks both readers in step, so both must deliver rows in the same order. Matching
 * rows advance both readers, and a mismatch skips only the first provider's row. For example, with
 * first A,B,C and second A,C, the walk matches A, skips B, matches C, and ends with no errors. If
 * second is A,D instead, the first provider runs out while D is pending, and D is reported as
 * MissingInFirst. At most one error is ever recorded, because every error path breaks out of the
 * loop.
 */
using OBVATO.Cat.Core.Exceptions;
using OBVATO.Cat.Core.Expectations.Utils.SetsComparison;
using OBVATO.Cat.Core.Providers;

namespace OBVATO.Cat.Core.Expectations.Contains.Utils;

internal class ContainsNoKeyComparator
{
    readonly Provider firstProvider;
    readonly Provider secondProvider;
    readonly ValueComparatorSettings valueComparatorSettings;
    readonly int maximumErrorsLogged;
    readonly short maximumSampleColumnLength;

    public ContainsNoKeyComparator(Provider firstProvider, Provider secondProvider,
        ValueComparatorSettings valueComparatorSettings, int maximumErrorsLogged, short maximumSampleColumnLength)
    {
        this.firstProvider = firstProvider;
        this.secondProvider = secondProvider;
        this.valueComparatorSettings = valueComparatorSettings;
        this.maximumErrorsLogged = maximumErrorsLogged;
        this.maximumSampleColumnLength = maximumSampleColumnLength;
    }

    public SetsComparisonResult Compare()
    {
        // The column count comes from the first provider's headers.
        var errors = new ErrorCollection(
            new ErrorCollectionSettings(
                firstProvider.Headers, secondProvider.Headers, maximumErrorsLogged, maximumSampleColumnLength,
                firstProvider.Headers.Length, null, null));

        // Primes both readers so CurrentData and IsOutOfRows describe their first rows.
        firstProvider.Read();
        secondProvider.Read();

        // A limit of 0 is raised to 1 so the loop runs at least once.
        var maximumErrorsLoggedAdjusted = maximumErrorsLogged == 0 ? 1 : maximumErrorsLogged;
        while (errors.Count < maximumErrorsLoggedAdjusted)
        {
            if (firstProvider.IsOutOfRows && secondProvider.IsOutOfRows)
            {
                // we reached the end of both providers sooner then we gathered expected number of errors.
                errors.SetScanAsCompleted();
                break;
            }

            // The first provider still has rows that were never needed. The true flag is the
            // SubsetOnly value that SetsComparator reads back.
            if (!firstProvider.IsOutOfRows && secondProvider.IsOutOfRows)
            {
                // All rows from the first provider must be in the second set, they are not, that means the second set is missing rows.
                errors.SetScanAsCompleted(true);
                break;
            }

            if (firstProvider.IsOutOfRows && !secondProvider.IsOutOfRows)
            {
                // The second provider's current row found no match in the rest of the first
                // provider.
                errors.Add(DifferenceType.MissingInFirst, secondProvider.CurrentData);
                break;
            }

            if (!firstProvider.IsOutOfRows && !secondProvider.IsOutOfRows)
            {
                var mismatchedColumnIndexes =
                    RowsComparator.GetIndexesOfNonMatchingColumns(firstProvider.CurrentData, secondProvider.CurrentData,
                        valueComparatorSettings);
                if (mismatchedColumnIndexes.Length == 0)
                {
                    // these lines matched, proceed with next check.
                    firstProvider.Read();
                    secondProvider.Read();
                }
                else
                {
                    // mismatch, the firstProvider.CurrentData should be somewhere in the second provider.
                    firstProvider.Read();
                }
            }
            else
            {
                // should not happen
                throw CatException.Safe("Unexpected situation in SetIncludes comparsion.");
            }
        }

        // Success means no error was collected. This includes both completed-scan cases.
        return new SetsComparisonResult(!errors.Any(), errors, null);
    }
}
