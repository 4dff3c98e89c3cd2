/*
 * Matches two row sets that need no common ordering. It buffers rows from both providers and looks
 * for each newly read row among the rows buffered on the other side. On a match, the other side's
 * rows buffered ahead of it and the current side's other buffered rows are reported as missing and
 * dropped. A full buffer, a buffer reaching the error cap, or any non-match when the cap is 1 or
 * less writes the buffers out as errors and ends the scan. Rows still buffered when reading ends
 * are reported as missing, and the result succeeds only with no errors.
 */
using OBVATO.Cat.Core.Expectations.Utils.SetsComparison;
using OBVATO.Cat.Core.Providers;
using System;
using System.Linq;

namespace OBVATO.Cat.Core.Expectations.SetsMatch.Utils
{
    public class BufferSetsComparator
    {
        public BufferSetsComparator(Provider firstProvider, Provider secondProvider, ValueComparatorSettings settings, int maximumErrorsLogged, short maximumSampleColumnLength)
        {
            this.firstProvider = firstProvider;
            this.secondProvider = secondProvider;
            this.settings = settings;
            this.maximumErrorsLogged = maximumErrorsLogged;
            this.maximumSampleColumnLength = maximumSampleColumnLength;
        }

        public SetsComparisonResult CompareSets()
        {
            var buffer = new Buffer(firstProvider, secondProvider);
            var firstHeaders = firstProvider.Columns.Select(c => c.ColumnName).ToArray();
            var secondHeaders = secondProvider.Columns.Select(c => c.ColumnName).ToArray();
            var errors = new ErrorCollection(new ErrorCollectionSettings(firstHeaders, secondHeaders, maximumErrorsLogged, maximumSampleColumnLength, firstHeaders.Length));
            // Buffer.Read decides which side receives the next row; a false return from
            // ProcessCurrent stops reading early.
            while (buffer.Read())
            {
                if (!ProcessCurrent(buffer, errors))
                    break;
            }

            // Leftover rows are reported only while the error count is under the cap, so a scan
            // stopped by a full error list adds no more rows.
            if (errors.Count < maximumErrorsLogged)
                ProcessRemainder(buffer, errors);

            // The scan counts as completed only when both providers are exhausted.
            if (buffer.First.IsOutOfRows && buffer.Second.IsOutOfRows)
                errors.SetScanAsCompleted(false);

            if (errors.Any())
                return new SetsComparisonResult(false, errors);
            return new SetsComparisonResult(true, errors);
        }

        /// <summary>
        /// Places the row just read into the current side. It returns false when the scan must
        /// stop, either because errors were written out or because a side is missing.
        /// </summary>
        public bool ProcessCurrent(Buffer buffer, ErrorCollection errors)
        {
            if (buffer.CurrentBufferSide == null || buffer.OtherSide == null)
                return false;

            // An exhausted current side has nothing new to place, so reading continues.
            if (buffer.CurrentBufferSide.IsOutOfRows)
                return true;

            // With a cap of 0 and no errors yet, this check passes because errors.Any() is false.
            if (errors.Any() && errors.Count >= maximumErrorsLogged)
                return false;

            int? matchingRowIndex = null;
            // This is a linear search of the other side's buffered rows, and the first row that
            // matches wins.
            for (int i = 0; i < buffer.OtherSide.Count; i++)
            {
                if (RowsComparator.DoRowsMatch(buffer.CurrentBufferSide.CurrentRow, (object[])buffer.OtherSide.Rows[i], settings))
                {
                    matchingRowIndex = i;
                    break;
                }
                else if (maximumErrorsLogged <= 1)
                {
                    int[] indexes = RowsComparator.GetIndexesOfNonMatchingColumns(buffer.CurrentBufferSide.CurrentRow, buffer.OtherSide.CurrentRow, settings);
                    if (buffer.CurrentBufferSide == buffer.First)
                        errors.Add(buffer.CurrentBufferSide.CurrentRow, buffer.OtherSide.CurrentRow, null, indexes);
                    else
                        errors.Add(buffer.OtherSide.CurrentRow, buffer.CurrentBufferSide.CurrentRow, null, indexes);
                    return false;
                }
                else if (buffer.First.IsFull || buffer.Second.IsFull)
                {
                    for (int n = 0; n < buffer.First.Count; n++)
                        errors.Add(DifferenceType.MissingInSecond, (object[])buffer.First.Rows[n], null);

                    for (int n = 0; n < buffer.Second.Count; n++)
                        errors.Add(DifferenceType.MissingInFirst, (object[])buffer.Second.Rows[n], null);

                    return false;
                }
            }

            if (matchingRowIndex != null)
            {
                // Rows on the other side that were buffered before the match have no partner. When
                // the current side is First, those rows belong to Second and are therefore
                // MissingInFirst.
                var status = buffer.CurrentBufferSide == buffer.First ? DifferenceType.MissingInFirst : DifferenceType.MissingInSecond;
                if (matchingRowIndex > 0)
                {
                    for (int n = 0; n < matchingRowIndex; n++)
                        errors.Add(status, (object[])buffer.OtherSide.Rows[n], null);
                }

                // The other side's buffer is trimmed up to the matched index.
                buffer.OtherSide.RemoveTillIndex(matchingRowIndex.Value);
                // The status flips for the current side, because its other buffered rows are
                // missing from the other set.
                status = buffer.CurrentBufferSide == buffer.Second ? DifferenceType.MissingInFirst : DifferenceType.MissingInSecond;

                foreach (var row in buffer.CurrentBufferSide.Rows)
                {
                    // A null slot marks the end of the filled part of the buffer; the current row
                    // itself is skipped because it was matched.
                    if (row == null)
                        break;
                    else if (row == buffer.CurrentBufferSide.CurrentRow)
                        continue;
                    else
                        errors.Add(status, (object[])row, null);
                }

                // The current side is emptied, since every row in it has now been matched or
                // reported.
                buffer.CurrentBufferSide.Clear();
            }

            // If either buffer holds at least as many rows as the cap, and more than one, the
            // buffers are written out slot by slot and the scan stops. Example with cap 3, First
            // holding a, b, c and Second holding x: slot 0 gives a as MismatchedInFirst and x as
            // MismatchedInSecond, and slots 1 and 2 give b and c as MissingInSecond.
            if (buffer.First.Count >= maximumErrorsLogged && buffer.First.Count > 1 || buffer.Second.Count >= maximumErrorsLogged && buffer.Second.Count > 1)
            {
                for (int n = 0; n < Math.Max(buffer.First.Count, buffer.Second.Count); n++)
                {
                    if (buffer.First.Rows[n] != null)
                    {
                        var errorType = buffer.Second.Rows[n] != null ? DifferenceType.MismatchedInFirst : DifferenceType.MissingInSecond;
                        errors.Add(errorType, (object[])buffer.First.Rows[n], null);
                    }

                    if (buffer.Second.Rows[n] != null)
                    {
                        var errorType = buffer.First.Rows[n] != null ? DifferenceType.MismatchedInSecond : DifferenceType.MissingInFirst;
                        errors.Add(errorType, (object[])buffer.Second.Rows[n], null);
                    }
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reports every non-null buffered row as missing from the other set; it runs once reading
        /// has ended.
        /// </summary>
        private static void ProcessRemainder(Buffer buffer, ErrorCollection errors)
        {
            foreach (var r in buffer.First.Rows.Where(r => r != null))
                errors.Add(DifferenceType.MissingInSecond, (object[])r, null);
            foreach (var r in buffer.Second.Rows.Where(r => r != null))
                errors.Add(DifferenceType.MissingInFirst, (object[])r, null);
        }

        private readonly Provider firstProvider;
        private readonly Provider secondProvider;
        private readonly ValueComparatorSettings settings;
        private readonly int maximumErrorsLogged;
        private readonly short maximumSampleColumnLength;
    }
}
