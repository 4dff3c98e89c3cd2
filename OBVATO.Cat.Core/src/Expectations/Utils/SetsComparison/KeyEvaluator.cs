/*
 * Locates a key column shared by two providers and compares the key values of their current rows
 * for the merge-style comparators. The constructor resolves the key's position and stored name
 * once. CompareKeys is then called around each read and returns null when a side is exhausted or
 * has not started reading, which callers use to decide what to read next.
 */
using OBVATO.Cat.Core.Exceptions;
using OBVATO.Cat.Core.Providers;
using System;
using System.Collections;
using System.Linq;
using System.Threading;

namespace OBVATO.Cat.Core.Expectations.Utils.SetsComparison
{
    public class KeyEvaluator
    {
        public KeyEvaluator(Provider firstProvider, Provider secondProvider, string keyName)
        {
            ArgumentNullException.ThrowIfNull(firstProvider);
            ArgumentNullException.ThrowIfNull(secondProvider);
            ArgumentException.ThrowIfNullOrWhiteSpace(keyName);

            this.firstProvider = firstProvider;
            this.secondProvider = secondProvider;
            KeyPosition = GetKeyPosition(keyName);
            // The stored name takes the column's own spelling, preferring the first provider: a
            // key given as "id" for a first column named "ID" yields "ID". The given name is kept
            // only when neither column name at that position matches.
            if (keyName.Equals(firstProvider.Columns[KeyPosition].ColumnName, StringComparison.CurrentCultureIgnoreCase))
            {
                KeyName = firstProvider.Columns[KeyPosition].ColumnName;
                return;
            }

            if (keyName.Equals(secondProvider.Columns[KeyPosition].ColumnName, StringComparison.CurrentCultureIgnoreCase))
            {
                KeyName = secondProvider.Columns[KeyPosition].ColumnName;
                return;
            }

            KeyName = keyName;
        }

        public string KeyName
        {
            get;
            init;
        }

        public int KeyPosition
        {
            get;
            init;
        }

        /// <summary>
        /// Only positions within the first provider's header count are searched, and the key must
        /// appear at the same index in at least one set. A miss throws CatException listing both
        /// sets' column names.
        /// </summary>
        public int GetKeyPosition(string keyName)
        {
            for (int i = 0; i < firstProvider.Headers.Length; i++)
            {
                if (firstProvider.Headers[i].Equals(keyName, StringComparison.CurrentCultureIgnoreCase) ||
                    secondProvider.Headers[i].Equals(keyName, StringComparison.CurrentCultureIgnoreCase))
                    return i;
            }

            string columns1 = string.Join(", ", firstProvider.Columns.Select(c => $"'{c.ColumnName}'").ToArray());
            string columns2 = string.Join(", ", secondProvider.Columns.Select(c => $"{c.ColumnName}").ToArray());
            string message = $"Provided key '{keyName}' was not found. It has to be one of the column names in the first or in the second set.\r\n" +
                $"First set column names: {columns1}\r\nSecond set column names: {columns2}";
            string description = "Unknown key was used.";

            throw new CatException(message, description);
        }

        public KeyComparisonResult? CompareKeys()
        {
            if (firstProvider.IsOutOfRows
                || secondProvider.IsOutOfRows
                || !firstProvider.ReadingStarted
                || !secondProvider.ReadingStarted)
                return default(KeyComparisonResult?);

            // Comparer orders the two key values with the culture captured when this evaluator was
            // created; a negative result means the second key is higher.
            var result = comparer.Compare(firstProvider.CurrentData[KeyPosition], secondProvider.CurrentData[KeyPosition]);
            if (result < 0)
                return KeyComparisonResult.SecondHasHigherKey;

            if (result > 0)
                return KeyComparisonResult.FirstHasHigherKey;

            return KeyComparisonResult.BothHaveSameKey;
        }

        private readonly Provider firstProvider;
        private readonly Provider secondProvider;

        /// <summary>
        /// The culture of the creating thread is captured here, so key ordering stays fixed even if
        /// the thread's culture changes later.
        /// </summary>
        readonly Comparer comparer = new(Thread.CurrentThread.CurrentCulture);
    }
}
