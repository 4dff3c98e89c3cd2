using Humanizer;
using OBVATO.Cat.Core.Utils.Synonyms;

namespace OBVATO.Cat.Core.Expectations.Utils.SetsComparison;

/// <summary>
/// Turns a key specification into zero-based key positions plus the matching column names from both
/// sets. Each position indexes the second set's names, and the first set's where it has that many.
/// </summary>
public class KeyColumnsLocator : IKeyColumnsLocator
{
    public KeyColumnsLocation Locate(string[] firstColumnNames, string[] secondColumnNames, string keySpecification)
    {
        ArgumentNullException.ThrowIfNull(firstColumnNames);
        ArgumentNullException.ThrowIfNull(secondColumnNames);
        ArgumentNullException.ThrowIfNull(keySpecification);

        var resolvedPositions = ResolvePositions(
            firstColumnNames,
            secondColumnNames,
            keySpecification);

        // A blank specification, or one that yields no usable reference, ends up here and throws.
        if (resolvedPositions.Length == 0) ThrowKeyNotFoundException(firstColumnNames, secondColumnNames, keySpecification);

        // A position beyond the second set's columns is no key in it.
        if (resolvedPositions.Any(pos => pos >= secondColumnNames.Length)) ThrowKeyNotFoundException(firstColumnNames, secondColumnNames, keySpecification);

        // A key found only in the second set (the first set is shorter, e.g. empty) takes its name there.
        var firstColumns = resolvedPositions.Select(pos => pos < firstColumnNames.Length ? firstColumnNames[pos] : secondColumnNames[pos]).ToArray();
        var secondColumns = resolvedPositions.Select(pos => secondColumnNames[pos]).ToArray();

        return new KeyColumnsLocation(resolvedPositions, firstColumns, secondColumns);
    }

    private static int[] ResolvePositions(
        string[] firstColumnNames,
        string[] secondColumnNames,
        string keySpecification)
    {
        if (string.IsNullOrWhiteSpace(keySpecification))
            return [];


        // The order decides meaning. The whole specification is tried as a column name before the
        // keywords and before splitting, so a column literally named "First is Key" or "a,b" is
        // used as a name.
        if (TryResolveKeyAsSingleColumn(out var result)) return result;
        if (TryHandleAllExceptLast(out result)) return result;
        if (TryHandleFirstIsKey(out result)) return result;
        if (TryResolveKeyAsBunchOfDelimitedValuesOrPositions(out result)) return result;

        return [];

        bool TryResolveKeyAsSingleColumn(out int[] result)
        {
            // maybe it's a name of a column?
            var pos = FindColumnByName(keySpecification);
            if (pos == -1)
            {
                result = [];
                return false;
            }

            // name resolved, we're just using its index in our set of known columns for now
            result = [pos];
            return true;
        }

        bool TryHandleAllExceptLast(out int[] result)
        {
            var synonyms = new SynonymSet(["All Except Last", "All Columns Except the Last One"]);

            if (!synonyms.Contains(keySpecification))
            {
                result = [];
                return false;
            }

            var numberOfColumns = firstColumnNames.Length;
            // With fewer than two columns, no column would be left as key. For 4 columns the
            // result is positions 0, 1, 2.
            if (numberOfColumns < 2)
                throw new Exception(
                    $"Invalid value for key: '{keySpecification}'. You only have {"columns".ToQuantity(numberOfColumns)}");

            result = Enumerable.Range(0, numberOfColumns - 1)
                .ToArray();
            return true;
        }

        bool TryHandleFirstIsKey(out int[] result)
        {
            var synonyms = new SynonymSet(["First is Key", "The First Column is Key"]);

            if (!synonyms.Contains(keySpecification))
            {
                result = [];
                return false;
            }

            // Always position 0, whatever the column names are.
            result = [0];
            return true;

        }

        bool TryResolveKeyAsBunchOfDelimitedValuesOrPositions(out int[] result)
        {
            // need to break it down - let's handle either comma or semicolon as delimiter
            var columnReferences = keySpecification
                .Replace(',', ';')
                .Split(';',
                    StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

            if (columnReferences.Length == 0)
            {
                result = [];
                return false;
            }

            var positions = new List<int>();
            var unresolvedParts = new List<string>();

            foreach (var columnReference in columnReferences)
            {
                // A name is tried before a number, so a column named "2" wins over ordinal
                // position 2.
                var pos = FindColumnByName(columnReference);
                if (pos != -1)
                {
                    // resolved to a name of column, let's just use its index in our list of column names
                    positions.Add(pos);
                    continue;
                }

                if (int.TryParse(columnReference, out var ordinalPositionOrZero))
                {
                    // Ordinals are 1-based and checked here against the first set's column count;
                    // Locate then refuses a position beyond the second set's.
                    // "3" becomes position 2.
                    if (ordinalPositionOrZero < 1 || ordinalPositionOrZero > firstColumnNames.Length) throw new Exception(
                        $"The provided key ordinal position: '{columnReference}' is out of range. It should be between 1 and {firstColumnNames.Length}.");
                    positions.Add(ordinalPositionOrZero - 1);
                    continue;
                }

                unresolvedParts.Add(columnReference);
            }

            // A single unresolved part fails the whole specification. Duplicate references are
            // kept as given, so "a,a" gives two equal positions.
            if (unresolvedParts.Count > 0)
                ThrowKeyNotFoundException(firstColumnNames, secondColumnNames, keySpecification, unresolvedParts);

            result = positions.ToArray();
            return true;
        }

        /// <summary>
        /// Finds column name in our set of first set's column names (first, then falls back to second - just in case
        /// the first set is empty).
        /// </summary>
        /// <returns>Zero-based ordinal position or -1 if not found.</returns>
        int FindColumnByName(string columnName)
        {
            // search in the column names of the 1st set first
            var pos = Array.FindIndex(firstColumnNames,
                s => s.Equals(columnName, StringComparison.OrdinalIgnoreCase));

            // Names match case-insensitively, and the first match wins. A hit in the second set
            // returns that set's index.
            if (pos == -1)
                // we didn't find this reference string value as a name of a column from the 1st set
                // but maybe it's a name of a column from the 2nd set?
                pos = Array.FindIndex(secondColumnNames,
                    s => s.Equals(columnName, StringComparison.OrdinalIgnoreCase));

            return pos;
        }
    }


    /// <summary>
    /// Never returns; it always throws. Code after a call to it runs only when resolution
    /// succeeded.
    /// </summary>
    private static void ThrowKeyNotFoundException(string[] firstColumnNames, string[] secondColumnNames,
        string keySpecification,
        IEnumerable<string>? unresolvedParts = null)
    {
        string unresolvedPartsInfo = "";
        if (unresolvedParts is not null)
            unresolvedPartsInfo = $"{Environment.NewLine}Unresolved parts: {string.Join(", ", unresolvedParts.Select(up => $"'{up}'"))}. ";

        var message =
            $"The provided key: '{keySpecification}' was not successfully resolved to existing column(s). {unresolvedPartsInfo}" +
            $"\nTips: Check typos. Try specify ordinal position(s) - 1 for first column, 2 for second column etc." +
            // full column list for better help experience
            $"\nKnown columns in first set: {string.Join(", ", firstColumnNames.Select(v => $"'{v}'"))}" +
            $"\nKnown columns in second set: {string.Join(", ", secondColumnNames.Select(v => $"'{v}'"))}";

        throw new Exception(message);
    }
}
