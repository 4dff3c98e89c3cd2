/*
 * Checks that every row of the second provider has a row with the same key in the first. It walks
 * both providers in step as a merge join on one key column, so rows pair up only when both sources
 * come in ascending key order. Extra rows in the first are skipped without an error. A second-side
 * row with no partner becomes a MissingInFirst error, and a key match with differing columns
 * becomes a mismatch error. The scan stops at the error cap or when the second side runs out, and
 * the result succeeds only when no errors were collected.
 */
using OBVATO.Cat.Core.Exceptions;
using OBVATO.Cat.Core.Expectations.Utils.SetsComparison;
using OBVATO.Cat.Core.Providers;
using Serilog;

namespace OBVATO.Cat.Core.Expectations.Contains.Utils
{
    internal class KeySetsComparator
    {
        public KeySetsComparator(Provider firstProvider, Provider secondProvider, ValueComparatorSettings valueComparatorSettings, int maximumErrorsLogged, short maximumSampleColumnLength, string keyColumnName, ILogger logger)
        {
            this.firstProvider = firstProvider;
            this.secondProvider = secondProvider;
            this.valueComparatorSettings = valueComparatorSettings;
            this.maximumErrorsLogged = maximumErrorsLogged;
            this.maximumSampleColumnLength = maximumSampleColumnLength;
            this.keyColumnName = keyColumnName;
            this.logger = logger;
        }

        public SetsComparisonResult Compare()
        {
            KeyEvaluator keyEvaluator = new(firstProvider, secondProvider, keyColumnName);
            logger.Verbose($"Checking subset using key. Key was resolved to: '{keyEvaluator.KeyName}'");
            // The key name and position from the evaluator go into the error settings, so each
            // reported row can carry its key value.
            ErrorCollection errors = new(new ErrorCollectionSettings(firstProvider.Headers, secondProvider.Headers, maximumErrorsLogged, maximumSampleColumnLength, firstProvider.Headers.Length, keyEvaluator.KeyName, keyEvaluator.KeyPosition));
            // A cap of 0 is raised to 1; otherwise Count >= 0 would end the loop before any row is
            // compared.
            var errorsMaximumAdjusted = maximumErrorsLogged == 0 ? 1 : maximumErrorsLogged;
            // Both sides are read once up front because CompareKeys returns null until each
            // provider has started reading, and null would fall into the exception branch.
            firstProvider.Read();
            secondProvider.Read();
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
                    // The first side is exhausted, so each remaining second row has no partner; it
                    // is reported and only the second side advances.
                    errors.Add(DifferenceType.MissingInFirst, secondProvider.CurrentData, secondProvider[keyEvaluator.KeyPosition]);
                    secondProvider.Read();
                }
                else if (!firstProvider.IsOutOfRows && !secondProvider.IsOutOfRows)
                {
                    // Example with first keys 1, 2, 4 and second keys 2, 3: 1 vs 2 gives
                    // SecondHasHigherKey and first advances; 2 vs 2 matches and both advance; 4 vs
                    // 3 gives FirstHasHigherKey, so 3 is reported missing and second advances;
                    // second then runs out and the scan ends.
                    var keyResult = keyEvaluator.CompareKeys();
                    if (keyResult == KeyComparisonResult.BothHaveSameKey)
                    {
                        // When the keys are equal, every column is compared under the value
                        // settings; a pair is recorded only if at least one column differs, and
                        // then both sides move on.
                        int[] nonMatchingIndexes = RowsComparator.GetIndexesOfNonMatchingColumns(firstProvider.CurrentData, secondProvider.CurrentData, valueComparatorSettings);
                        if (nonMatchingIndexes.Length != 0)
                            errors.Add(firstProvider.CurrentData, secondProvider.CurrentData, firstProvider[keyEvaluator.KeyPosition], nonMatchingIndexes);

                        firstProvider.Read();
                        secondProvider.Read();
                    }
                    else if (keyResult == KeyComparisonResult.FirstHasHigherKey)
                    {
                        // The first side is already past this key, so this second row cannot turn
                        // up later in the first; it is reported and only second advances.
                        errors.Add(DifferenceType.MissingInFirst, secondProvider.CurrentData, secondProvider[keyEvaluator.KeyPosition]);
                        secondProvider.Read();
                    }
                    else if (keyResult == KeyComparisonResult.SecondHasHigherKey)
                    {
                        // The first side is behind; its row is an extra that the second set need
                        // not contain, so it is skipped without an error.
                        firstProvider.Read();
                    }
                    else
                    {
                        throw new CatException("Unexpected key comparison result in SetIncludes comparsion.");
                    }
                }
                else
                {
                    throw new CatException("Unexpected situation in SetIncludes comparsion.");
                }
            }

            return new SetsComparisonResult(!errors.Any(), errors, keyEvaluator.KeyPosition);
        }

        private readonly Provider firstProvider;
        private readonly Provider secondProvider;
        private readonly ValueComparatorSettings valueComparatorSettings;
        private readonly int maximumErrorsLogged;
        private readonly short maximumSampleColumnLength;
        private readonly string keyColumnName;
        private readonly ILogger logger;
    }
}
