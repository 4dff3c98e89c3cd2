/*
 * Checks, without a key, that the second provider's rows appear in the first in the same order. A
 * first row that does not match the current second row is skipped, and a match advances both
 * sides. The only error ever recorded is the second-side row still pending when the first runs
 * out, and the result succeeds when no error was collected.
 */
using OBVATO.Cat.Core.Exceptions;
using OBVATO.Cat.Core.Expectations.Utils.SetsComparison;
using OBVATO.Cat.Core.Providers;

namespace OBVATO.Cat.Core.Expectations.Contains.Utils
{
    internal class NoKeySetsComparator
    {
        public NoKeySetsComparator(Provider firstProvider, Provider secondProvider, ValueComparatorSettings valueComparatorSettings, int maximumErrorsLogged, short maximumSampleColumnLength)
        {
            this.firstProvider = firstProvider;
            this.secondProvider = secondProvider;
            this.valueComparatorSettings = valueComparatorSettings;
            this.maximumErrorsLogged = maximumErrorsLogged;
            this.maximumSampleColumnLength = maximumSampleColumnLength;
        }

        public SetsComparisonResult Compare()
        {
            ErrorCollection errors = new(new ErrorCollectionSettings(firstProvider.Headers, secondProvider.Headers, maximumErrorsLogged, maximumSampleColumnLength, firstProvider.Headers.Length));
            // A cap of 0 is raised to 1; otherwise the first check would break before any row is
            // compared.
            var errorsMaximumAdjusted = maximumErrorsLogged == 0 ? 1 : maximumErrorsLogged;
            while (true)
            {
                if (errors.Count >= errorsMaximumAdjusted)
                    break;

                if (firstProvider.IsOutOfRows && secondProvider.IsOutOfRows)
                {
                    errors.SetScanAsCompleted(false);
                    break;
                }
                else if (!firstProvider.IsOutOfRows && secondProvider.IsOutOfRows)
                {
                    errors.SetScanAsCompleted(true);
                    break;
                }
                else if (firstProvider.IsOutOfRows && !secondProvider.IsOutOfRows)
                {
                    // The first side is exhausted while the second still has a row, so that row is
                    // reported with no key value and the scan stops; later second rows are not
                    // listed.
                    errors.Add(DifferenceType.MissingInFirst, secondProvider.CurrentData, null);
                    break;
                }
                else if (!firstProvider.IsOutOfRows && !secondProvider.IsOutOfRows)
                {
                    // Example with first A, B, C and second B, C: A differs from B, so only first
                    // advances; B and C each match and both advance; both then run out with no
                    // error. With second B, D instead, C is skipped and D is reported when the
                    // first runs out.
                    int[] nonMatchingIndexes = RowsComparator.GetIndexesOfNonMatchingColumns(firstProvider.CurrentData, secondProvider.CurrentData, valueComparatorSettings);
                    // Differing columns are not recorded here; the first row is treated as one the
                    // second set need not contain.
                    if (nonMatchingIndexes.Length != 0)
                        firstProvider.Read();
                    else
                    {
                        firstProvider.Read();
                        secondProvider.Read();
                    }
                }
                else
                {
                    throw new CatException("Unexpected situation in SetIncludes comparsion.");
                }
            }

            return new SetsComparisonResult(!errors.Any(), errors);
        }

        private readonly Provider firstProvider;
        private readonly Provider secondProvider;
        private readonly ValueComparatorSettings valueComparatorSettings;
        private readonly int maximumErrorsLogged;
        private readonly short maximumSampleColumnLength;
    }
}
