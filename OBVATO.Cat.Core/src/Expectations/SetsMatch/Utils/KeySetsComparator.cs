/*
 * Compares two key-ordered providers as a full merge on one key column. A key found on only one
 * side is reported as missing from the other, and equal keys with differing columns are reported
 * as a mismatch. Each pass compares keys, reads forward only the sides that are not ahead, then
 * compares again and classifies the new pair. The loop ends when both providers run out or the
 * error count reaches the cap, and the result succeeds only with no errors.
 */
using OBVATO.Cat.Core.Expectations.Utils.SetsComparison;
using OBVATO.Cat.Core.Providers;
using System;
using System.Linq;

namespace OBVATO.Cat.Core.Expectations.SetsMatch.Utils
{
    public class KeySetsComparator
    {
        /// <summary>
        /// A cap of 0 is treated as 1; otherwise the while condition would be false from the start
        /// and nothing would be compared.
        /// </summary>
        private int maximumErrorsLoggedAdjusted => maximumErrorsLogged == 0 ? 1 : maximumErrorsLogged;

        public KeySetsComparator(Provider firstProvider, Provider secondProvider, ValueComparatorSettings settings, int maximumErrorsLogged, short maximumSampleColumnLength, string key)
        {
            this.firstProvider = firstProvider;
            this.secondProvider = secondProvider;
            this.valueComparatorSettings = settings;
            this.maximumErrorsLogged = maximumErrorsLogged;
            this.maximumSampleColumnLength = maximumSampleColumnLength;
            this.key = key;
            ArgumentNullException.ThrowIfNull(key);
            // KeyEvaluator reads both providers' headers in its constructor, so the providers must
            // expose their columns by this point.
            this.keyLocator = new KeyEvaluator(firstProvider, secondProvider, key);
        }

        public SetsComparisonResult CompareSets()
        {
            var firstHeaders = firstProvider.Columns.Select(c => c.ColumnName).ToArray();
            var secondHeaders = secondProvider.Columns.Select(c => c.ColumnName).ToArray();
            // The key position is looked up here by lower-casing names; it feeds the error
            // settings and is used to read key values from rows.
            var keyPosition = GetKeyPosition(firstHeaders, secondHeaders);

            ErrorCollection errors = new(new ErrorCollectionSettings(firstHeaders, secondHeaders, maximumErrorsLogged, maximumSampleColumnLength, firstHeaders.Length, key, keyPosition));
            while (errors.Count < maximumErrorsLoggedAdjusted)
            {
                // On the first pass neither provider has started reading, so this returns null and
                // both sides are read. Null also comes back once either side is exhausted, which
                // lets the remaining side keep advancing.
                var comparisonResult = keyLocator.CompareKeys();
                //avoid reading forward if first is ahead of second
                if (!firstProvider.IsOutOfRows && comparisonResult != KeyComparisonResult.FirstHasHigherKey)
                    firstProvider.Read();

                //avoid reading forward if second is ahead of first
                if (!secondProvider.IsOutOfRows && comparisonResult != KeyComparisonResult.SecondHasHigherKey)
                    secondProvider.Read();

                // Example with first keys 1, 3 and second keys 1, 2, 3: pass one reads both and 1
                // matches; pass two reads both, and 3 against 2 reports 2 as MissingInFirst; pass
                // three reads only second, and 3 matches; pass four reads both, both run out and
                // the loop ends.
                comparisonResult = keyLocator.CompareKeys();
                // Exhausted sides are checked before the key result, since the key result is null
                // whenever a side is out. A row left on the remaining side is reported as missing
                // from the other.
                if (firstProvider.IsOutOfRows && secondProvider.IsOutOfRows)
                {
                    errors.SetScanAsCompleted(false);
                    break;
                }
                else if (firstProvider.IsOutOfRows)
                    errors.Add(DifferenceType.MissingInFirst, secondProvider.CurrentData, secondProvider.CurrentData[keyPosition]);
                else if (secondProvider.IsOutOfRows)
                    errors.Add(DifferenceType.MissingInSecond, firstProvider.CurrentData, firstProvider.CurrentData[keyPosition]);
                else if (comparisonResult == KeyComparisonResult.BothHaveSameKey)
                {
                    // When the keys are equal, the rows are compared column by column and recorded
                    // only when some column differs.
                    var nonMatchingIndexes = RowsComparator.GetIndexesOfNonMatchingColumns(firstProvider.CurrentData, secondProvider.CurrentData, valueComparatorSettings);
                    if (nonMatchingIndexes.Any())
                        errors.Add(firstProvider.CurrentData, secondProvider.CurrentData, firstProvider[keyPosition], nonMatchingIndexes);
                }
                else if (comparisonResult == KeyComparisonResult.FirstHasHigherKey)
                    errors.Add(DifferenceType.MissingInFirst, secondProvider.CurrentData, secondProvider.CurrentData[keyPosition]);
                else if (comparisonResult == KeyComparisonResult.SecondHasHigherKey)
                    errors.Add(DifferenceType.MissingInSecond, firstProvider.CurrentData, firstProvider.CurrentData[keyPosition]);
            }

            return new SetsComparisonResult(!errors.Any(), errors, keyPosition);
        }

        /// <summary>
        /// Searches by index over the first headers and accepts a case-insensitive match in either
        /// set at the same position. With no match it throws an exception listing both sets' column
        /// names.
        /// </summary>
        private int GetKeyPosition(string[] firstHeaders, string[] secondHeaders)
        {
            for (int i = 0; i < firstHeaders.Length; i++)
            {
                if (firstHeaders[i].ToLower() == key.ToLower() || secondHeaders[i].ToLower() == key.ToLower())
                    return i;
            }

            throw new Exception("Provided key '" + key + "' was not found." + Environment.NewLine
                + "It has to be one of the columns in first set: " + string.Join(", ", firstHeaders) + Environment.NewLine
                + " or one of the columns in the second set: " + string.Join(", ", secondHeaders));
        }

        private readonly string key;
        private readonly Provider firstProvider;
        private readonly Provider secondProvider;
        private readonly ValueComparatorSettings valueComparatorSettings;
        private readonly int maximumErrorsLogged;
        private readonly short maximumSampleColumnLength;
        private readonly KeyEvaluator keyLocator;
    }
}
