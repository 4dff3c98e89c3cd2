/*
 * Compares two sets that have no key. Rows are read into a Buffer, and each newly read row on the
 * current side is searched for among the buffered rows of the other side. Once a match is found,
 * unmatched rows skipped on both sides are recorded as missing, and both buffers are trimmed. The
 * scan stops when ProcessCurrent returns false: at the error limit, at a full buffer, or on the
 * single-error shortcut. Any remaining buffered rows are then reported by ProcessRemainder, and
 * the scan is marked complete only if both providers ran dry.
 */
using OBVATO.Cat.Core.Expectations.Utils.SetsComparison;
using OBVATO.Cat.Core.Providers;

namespace OBVATO.Cat.Core.Expectations.SetsMatch.Utils;

public class SetsMatchBufferComparator
{
    private readonly Provider _firstProvider;
    private readonly Provider _secondProvider;
    private readonly ValueComparatorSettings _settings;
    private readonly int _maximumErrorsLogged;
    private readonly short _maximumSampleColumnLength;
    
    public SetsMatchBufferComparator(Provider firstProvider, 
        Provider secondProvider, 
        ValueComparatorSettings settings,
        int maximumErrorsLogged, 
        short maximumSampleColumnLength)
    {
        _firstProvider = firstProvider;
        _secondProvider = secondProvider;
        _settings = settings;
        _maximumErrorsLogged = maximumErrorsLogged;
        _maximumSampleColumnLength = maximumSampleColumnLength;
    }
    
    public SetsComparisonResult CompareSets()
    {
        var buffer = new Buffer(_firstProvider, _secondProvider);
        
        var firstProviderHeader = _firstProvider.Columns.Select(c => c.ColumnName).ToArray();
        var secondProviderHeader = _secondProvider.Columns.Select(c => c.ColumnName).ToArray();
        // The first header's length is passed as the column count, and no key or key location is
        // given because this path has no key.
        var errors = new ErrorCollection(new ErrorCollectionSettings(firstProviderHeader, 
            secondProviderHeader, 
            _maximumErrorsLogged,
            _maximumSampleColumnLength,
            firstProviderHeader.Length,
            null,
            null));
        
        while (buffer.Read())
        {
            if (!ProcessCurrent(buffer, errors))
                break;
        }        
        
        // Leftovers are reported only while below the limit, so an early stop does not flood the
        // collection.
        if (errors.Count < _maximumErrorsLogged)
        {
            ProcessRemainder(buffer, errors);
        }

        // The scan counts as complete only when both sides were fully read; an early stop leaves
        // it unmarked.
        if (buffer.First.IsOutOfRows && buffer.Second.IsOutOfRows)
        {
            errors.SetScanAsCompleted(false);
        }

        if (errors.Any())
        {
            return new SetsComparisonResult(false, errors, null, null);
        }
        else
        {
            return new SetsComparisonResult(true, errors, null, null);
        }
    }
    
    /// <summary>
    /// Returns false to end the read loop and true to keep reading. It uses the buffer's current
    /// side, meaning the side that just read a row, and its other side.
    /// </summary>
    public bool ProcessCurrent(Buffer buffer, ErrorCollection errors)
    {
        if (buffer.CurrentBufferSide == null || buffer.OtherSide == null)
            return false;
        
        // A side that has run out has no new row to match, so reading continues with the other
        // side.
        if (buffer.CurrentBufferSide.IsOutOfRows)
            return true;

        if (errors.Any() && errors.Count >= _maximumErrorsLogged)
            return false;
        
        int? indexOfMatch = null;

        // Buffered rows on the other side are scanned in order, and the first equal row wins.
        for (int i = 0; i < buffer.OtherSide.Count; i++)
        {
            if (RowsComparator.DoRowsMatch(buffer.CurrentBufferSide.CurrentRow!, buffer.OtherSide.Rows[i]!, _settings))
            {
                indexOfMatch = i;
                break;
            }

            // With a limit of 0 or 1, the first non-matching row is reported as one column-level
            // difference between the two sides' current rows. The first set's row is always passed
            // first. The scan then stops.
            if (_maximumErrorsLogged <= 1)
            {
                var indexesOfNonMatching = RowsComparator.GetIndexesOfNonMatchingColumns(buffer.CurrentBufferSide.CurrentRow!, 
                    buffer.OtherSide.CurrentRow!, _settings);
                
                if(buffer.CurrentBufferSide == buffer.First)
                    errors.Add(buffer.CurrentBufferSide.CurrentRow!, buffer.OtherSide.CurrentRow!, null, indexesOfNonMatching);
                else
                    errors.Add(buffer.OtherSide.CurrentRow!, buffer.CurrentBufferSide.CurrentRow!, null, indexesOfNonMatching);

                return false;
            }
            
            // A full buffer on either side without a match stops the scan, and every buffered row
            // on both sides is reported as missing from the opposite set.
            if (buffer.First.IsFull || buffer.Second.IsFull)
            {
                for (int j = 0; j < buffer.First.Count; j++)
                {
                    errors.Add(DifferenceType.MissingInSecond, buffer.First.Rows[j]!);
                }
                
                for (int j = 0; j < buffer.Second.Count; j++)
                {
                    errors.Add(DifferenceType.MissingInFirst, buffer.Second.Rows[j]!);
                }

                return false;
            }
        }

        if (indexOfMatch != null)
        {
            // Rows on the other side that come before the match have no partner. When the current
            // side is First, for example with a match at index 2 in Second, Second's rows 0 and 1
            // are reported as MissingInFirst.
            var differenceType = buffer.CurrentBufferSide == buffer.First ? DifferenceType.MissingInFirst : DifferenceType.MissingInSecond;
            if (indexOfMatch > 0)
            {
                for (int i = 0; i < indexOfMatch!; i++)
                {
                    errors.Add(differenceType, buffer.OtherSide.Rows[i]!);
                }
            }

            buffer.OtherSide.RemoveTillIndex(indexOfMatch.Value);
            
            // The current side's older buffered rows found no match on the other side, so they are
            // reported as missing from the opposite set. The loop stops at the first empty slot,
            // and the current row itself is skipped.
            differenceType = buffer.CurrentBufferSide == buffer.Second ? DifferenceType.MissingInFirst : DifferenceType.MissingInSecond;
            foreach (var row in buffer.CurrentBufferSide.Rows)
            {
                if (row == null)
                {
                    break;
                }
                
                if (row != buffer.CurrentBufferSide.CurrentRow)
                {
                    errors.Add(differenceType, row);
                }                    
            }
            
            buffer.CurrentBufferSide.Clear();
        }        

        // When either buffer holds at least the limit and more than one row, rows are paired by
        // index and reported, and the scan stops. For example, with a limit of 2 and buffers of 2
        // and 1 rows, index 0 gives DifferentColumnValuesInFirst and InSecond, and index 1 gives
        // MissingInSecond.
        if ((buffer.First.Count >= _maximumErrorsLogged && buffer.First.Count > 1) || 
            (buffer.Second.Count >= _maximumErrorsLogged && buffer.Second.Count > 1))
        {
            for (int i = 0; i < Math.Max(buffer.First.Count, buffer.Second.Count); i++)
            {
                if (buffer.First.Rows[i] != null)
                {
                    var difference = buffer.Second.Rows[i] != null ? DifferenceType.DifferentColumnValuesInFirst : DifferenceType.MissingInSecond;
                    errors.Add(difference, buffer.First.Rows[i]!);
                }

                if (buffer.Second.Rows[i] != null)
                {
                    var difference = buffer.First.Rows[i] != null ? DifferenceType.DifferentColumnValuesInSecond : DifferenceType.MissingInFirst;
                    errors.Add(difference, buffer.Second.Rows[i]!);
                }
            }
            return false;
        }
        
        return true;
    }
    
    /// <summary>
    /// Every non-empty buffered row left after the loop had no partner, so it is reported as
    /// missing from the other set.
    /// </summary>
    private static void ProcessRemainder(Buffer buffer, ErrorCollection errors)
    {
        foreach (var row in buffer.First.Rows.Where(r=>r != null))
        {
            errors.Add(DifferenceType.MissingInSecond, row!);
        }
        
        foreach (var row in buffer.Second.Rows.Where(r=>r != null))
        {
            errors.Add(DifferenceType.MissingInFirst, row!);
        }
    }
}
