namespace OBVATO.Cat.Core.Expectations.Utils.SetsComparison;

/// <summary>
/// Orders rows by the sort columns through a key comparator; rows equal on them are ordered by the
/// remaining columns, left to right, so equal keys come out in a repeatable order.
/// </summary>
public class KeyRowComparer : IComparer<object[]>
{
    private readonly IKeyComparator keyComparator;
    private readonly int[] sortPositions;

    public KeyRowComparer(IKeyComparator keyComparator, int[] sortPositions)
    {
        this.keyComparator = keyComparator;
        this.sortPositions = sortPositions;
    }

    public int Compare(object[]? x, object[]? y)
    {
        if (x == null || y == null)
        {
            return x == null ? (y == null ? 0 : -1) : 1;
        }

        var result = ToOrder(keyComparator.Compare(x, y, sortPositions));
        if (result != 0)
        {
            return result;
        }

        for (var i = 0; i < Math.Min(x.Length, y.Length); i++)
        {
            if (Array.IndexOf(sortPositions, i) >= 0)
            {
                continue;
            }

            result = ToOrder(keyComparator.Compare(x, y, [i]));
            if (result != 0)
            {
                return result;
            }
        }

        return 0;
    }

    private static int ToOrder(KeyComparisonResult result) => result switch
    {
        KeyComparisonResult.SecondHasHigherKey => -1,
        KeyComparisonResult.FirstHasHigherKey => 1,
        _ => 0
    };
}
