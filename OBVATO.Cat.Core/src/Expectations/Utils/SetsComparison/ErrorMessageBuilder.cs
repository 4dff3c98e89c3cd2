/*
 * Renders an ErrorCollection into the text that a failed set comparison reports. GetErrorMessage
 * writes the summary and the warnings. It then hands each kind of difference to a helper that
 * filters the collected errors by DifferenceType and lays them out with a fresh TableFormatter. A
 * helper with nothing to show writes nothing, not even its title.
 */
using System.Text;
using Humanizer;
using OBVATO.Cat.Core.Utils.TableFormatting;

namespace OBVATO.Cat.Core.Expectations.Utils.SetsComparison;

/// <summary>
/// Builds the failure message of a set comparison: a summary line, the key warnings, then one table
/// per kind of difference (rows missing in the first set, rows missing in the second set, rows with
/// differing values). With MaximumErrorsLogged 0 no data is shown.
/// </summary>
public static class ErrorMessageBuilder
{
    public static string GetErrorMessage(ErrorCollection errors)
    {
        var settings = errors.Settings;
        var sb = new StringBuilder();

        // When the scan stopped early, the count is only a lower bound, so "at least " is put in
        // front. ToQuantity pluralises the word: 1 gives "1 difference" and 3 gives "3
        // differences".
        var scope = errors.WasScanComplete ? "" : "at least ";
        sb.AppendLine($"The comparison found {scope}{"difference".ToQuantity(errors.Count)} between the sets.");
        if (!errors.WasScanComplete)
        {
            sb.AppendLine("CAT did NOT scan the entire sets. There may be additional differences.");
        }

        // Each warning that is present gets its own paragraph after a blank line.
        if (errors.KeyDecreasingWarning != null)
        {
            sb.AppendLine();
            sb.AppendLine(errors.KeyDecreasingWarning);
        }

        if (errors.KeyDuplicityWarning != null)
        {
            sb.AppendLine();
            sb.AppendLine(errors.KeyDuplicityWarning);
        }

        // Returning here skips every table, so only the summary and the warnings remain.
        if (settings.MaximumErrorsLogged == 0)
        {
            sb.AppendLine("MaximumErrorsLogged setting is set to 0. To see actual data in the error message, set it to value between 1 and 50.");
            return sb.ToString();
        }

        // Rows missing in the first set exist only in the second, so they use the second set's
        // headers and SecondRow. The next call mirrors this for the first set.
        AppendRows(sb, errors, settings, "Rows missing in the first set (found only in the second set)",
            settings.HeadersSecond, DifferenceType.MissingInFirst, e => e.SecondRow);

        AppendRows(sb, errors, settings, "Rows missing in the second set (found only in the first set)",
            settings.HeadersFirst, DifferenceType.MissingInSecond, e => e.FirstRow);

        AppendDifferentValues(sb, errors, settings);

        AppendPairedByPosition(sb, errors, settings);

        return sb.ToString();
    }

    private static ITableFormatter NewTableFormatter(ErrorCollectionSettings settings)
    {
        // Each table gets its own formatter, so the header and rows of one kind never mix with
        // another's. The column length limit comes from the settings.
        var tableFormatter = new TableFormatter();
        tableFormatter.Options.MaximumDisplayedColumnLength = settings.MaximumSampleColumnLength;
        return tableFormatter;
    }

    private static void AppendRows(StringBuilder sb, ErrorCollection errors, ErrorCollectionSettings settings, string title,
        string[] headers, DifferenceType differenceType, Func<Error, IEnumerable<object>?> row)
    {
        var selected = errors.Errors.Where(e => e.DifferenceType == differenceType).ToList();
        if (selected.Count == 0)
        {
            return;
        }

        var tableFormatter = NewTableFormatter(settings);
        tableFormatter.SetHeader(headers);
        foreach (var error in selected)
        {
            // A missing row adds an empty row rather than failing.
            tableFormatter.AddRow(row(error) ?? []);
        }

        sb.AppendLine();
        sb.AppendLine($"{title}: {selected.Count}");
        sb.Append(tableFormatter.GetTable());
    }

    /// <summary>
    /// Rows with the same key and different values: the first-set row above the second-set row, the
    /// differing columns named in the last column.
    /// </summary>
    private static void AppendDifferentValues(StringBuilder sb, ErrorCollection errors, ErrorCollectionSettings settings)
    {
        var selected = errors.Errors.Where(e => e.DifferenceType == DifferenceType.DifferentValues).ToList();
        if (selected.Count == 0)
        {
            return;
        }

        var tableFormatter = NewTableFormatter(settings);
        tableFormatter.SetHeader(["Set", .. settings.HeadersFirst, "Different Columns"]);
        foreach (var error in selected)
        {
            // Indexes are zero-based. An index beyond the first set's headers is shown by its
            // one-based number, e.g. index 5 with 3 headers prints 6.
            var differentColumns = string.Join(", ", error.IndexesOfNonMatchingColumns
                .Select(i => i < settings.HeadersFirst.Length ? settings.HeadersFirst[i] : (i + 1).ToString()));
            // Only the First row lists the differing columns; the Second row puts an empty cell in
            // that column.
            tableFormatter.AddRow(["First", .. error.FirstRow ?? [], differentColumns]);
            tableFormatter.AddRow(["Second", .. error.SecondRow ?? [], ""]);
        }

        sb.AppendLine();
        sb.AppendLine($"Rows with different values: {selected.Count}");
        sb.Append(tableFormatter.GetTable());
    }

    /// <summary>
    /// Rows compared without a key that differ at the same position of both sets.
    /// </summary>
    private static void AppendPairedByPosition(StringBuilder sb, ErrorCollection errors, ErrorCollectionSettings settings)
    {
        var selected = errors.Errors
            .Where(e => e.DifferenceType is DifferenceType.DifferentColumnValuesInFirst or DifferenceType.DifferentColumnValuesInSecond)
            .ToList();
        if (selected.Count == 0)
        {
            return;
        }

        var tableFormatter = NewTableFormatter(settings);
        // Rows of both sets are shown under the first set's headers.
        tableFormatter.SetHeader(["Set", .. settings.HeadersFirst]);
        foreach (var error in selected)
        {
            // Each error carries the row of one side only. Its DifferenceType says which side, and
            // that side labels the Set column.
            var isFirst = error.DifferenceType == DifferenceType.DifferentColumnValuesInFirst;
            tableFormatter.AddRow([isFirst ? "First" : "Second", .. (isFirst ? error.FirstRow : error.SecondRow) ?? []]);
        }

        sb.AppendLine();
        sb.AppendLine($"Rows that differ from the row at the same position in the other set: {selected.Count}");
        sb.Append(tableFormatter.GetTable());
    }
}
