/*
 * Compares two rows position by position with ValueComparator, either as one yes/no answer or as
 * the list of mismatching positions; the overloads without settings use a new default
 * ValueComparatorSettings.
 */
namespace OBVATO.Cat.Core.Expectations.Utils.SetsComparison;

public static class RowsComparator
{
    /// <summary>
    /// Compares rows value by value.<br/>
    /// Returns true only if all values match.
    /// </summary>
    public static bool DoRowsMatch(object?[] firstRow, object?[] secondRow,
        ValueComparatorSettings settings)
    {
        var result = true;
        // Only firstRow's length drives the loop, so secondRow must hold at least as many values;
        // its extra values are never compared, and two empty rows match.
        for (var i = 0; i < firstRow.Length; i++)
        {
            if (ValueComparator.DoValuesMatch(firstRow[i], secondRow[i], settings)) continue;

            result = false;
            // Stops at the first mismatch, since the answer can no longer change.
            break;
        }

        return result;
    }

    public static bool DoRowsMatch(object?[] firstRow, object?[] secondRow)
    {
        var settings = new ValueComparatorSettings();
        return DoRowsMatch(firstRow, secondRow, settings);
    }


    public static int[] GetIndexesOfNonMatchingColumns(object?[] firstRow, object?[] secondRow,
        ValueComparatorSettings settings)
    {
        // Capacity allows for every column differing; for rows differing only in their second and
        // third values the result is [1, 2].
        var result = new List<int>(firstRow.Length);

        for (var i = 0; i < firstRow.Length; i++)
        {
            if (ValueComparator.DoValuesMatch(firstRow[i], secondRow[i], settings)) continue;

            result.Add(i);
        }

        return result.ToArray();
    }
    
    public static int[] GetIndexesOfNonMatchingColumns(object?[] firstRow, object?[] secondRow)
    {
        var settings = new ValueComparatorSettings();
        return GetIndexesOfNonMatchingColumns(firstRow, secondRow, settings);
    }
}
