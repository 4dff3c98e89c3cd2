/*
 * Describes one difference found when two row sets are compared: either a pair of rows whose
 * values differ, or a single row that exists on only one side. The two constructors keep these
 * cases apart, and ToString prints the difference kind followed by the cells of each side.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OBVATO.Cat.Core.Expectations.Utils.SetsComparison;

public class Error
{
    /// <summary>
    /// Starts empty and stays empty unless indexes are passed to the two-row constructor.
    /// </summary>
    public int[] IndexesOfNonMatchingColumns = [];

    public Error(IEnumerable<object> firstRow, IEnumerable<object> secondRow, object? keyValue = null, int[]? indexesOfNonMatchingColumns = null)
    {
        FirstRow = firstRow ?? throw new ArgumentNullException(nameof(firstRow));
        SecondRow = secondRow ?? throw new ArgumentNullException(nameof(secondRow));
        DifferenceType = DifferenceType.DifferentValues;
        KeyValue = keyValue;
        IndexesOfNonMatchingColumns = indexesOfNonMatchingColumns ?? [];
    }

    /// <summary>
    /// Accepts every kind except DifferentValues, which needs both rows. The kind decides whether
    /// row is stored as FirstRow or SecondRow, and a kind in neither list leaves both sides null.
    /// </summary>
    public Error(DifferenceType differenceType, IEnumerable<object> row, object? keyValue = null)
    {
        if (differenceType == DifferenceType.DifferentValues)
        {
            throw new ArgumentException("Not supported.", nameof(differenceType));
        }

        DifferenceType = differenceType;
        FirstRow = differenceType switch
        {
            DifferenceType.MissingInSecond or DifferenceType.InconclusiveFirst
            or DifferenceType.DifferentColumnValuesInFirst => row,
            _ => null
        };

        SecondRow = differenceType switch
        {
            DifferenceType.MissingInFirst or DifferenceType.IncocnlusiveSecond
            or DifferenceType.DifferentColumnValuesInSecond => row,
            _ => null
        };

        KeyValue = keyValue;
    }

    public DifferenceType DifferenceType { get; private set; }

    public IEnumerable<object>? FirstRow { get; private set; }

    public IEnumerable<object>? SecondRow { get; private set; }

    public object? KeyValue { get; private set; }

    public override string ToString()
    {
        // A missing side prints as nothing, so a MissingInFirst error with cells a and b prints as
        // "MissingInFirst:  | a, b".
        return $"{DifferenceType}: {string.Join(", ", FirstRow?.Select(cell => cell?.ToString())?? Enumerable.Empty<object>())} | {string.Join(", ", SecondRow?.Select(cell => cell?.ToString()) ?? Enumerable.Empty<object>())}";
    }
}
