/*
 * Checks that two providers produce the same number of columns before their rows are compared.
 * Either provider is initialized first if needed so its Columns are available. Only counts are
 * compared, not names or types, and on a mismatch the result carries a message with a side-by-side
 * table of column names.
 */
using OBVATO.Cat.Core.Providers;
using OBVATO.Cat.Core.Utils.TableFormatting;

namespace OBVATO.Cat.Core.Expectations.Utils.SetsComparison;
public class SetsSchemaComparator
{
    private readonly ITableFormatter tableFormatter;

    public SetsSchemaComparator(ITableFormatter tableFormatter)
    {
        this.tableFormatter = tableFormatter;
    }

    public SetsSchemaComparisonResult CompareSets(Provider firstProvider, Provider secondProvider)
    {
        bool schemasCompatible = true;
        string? message = null;

        if (!firstProvider.IsInitialized)
        {
            firstProvider.Initialize();
        }

        if (!secondProvider.IsInitialized)
        {
            secondProvider.Initialize();
        }

        if (firstProvider.Columns.Count != secondProvider.Columns.Count)
        {
            schemasCompatible = false;
            message = GetMessage(firstProvider.Columns, secondProvider.Columns);
        }

        return new SetsSchemaComparisonResult(schemasCompatible, message);
    }

    private string GetMessage(IEnumerable<Column> firstColumns, IEnumerable<Column> secondColumns)
    {
        var message = $"The number of columns in the sets is not the same. " +
            $"The first set has {firstColumns.Count()} columns, the second set has {secondColumns.Count()} columns.";

        tableFormatter.SetHeader(new[] { "First Set Columns", "Second Set Columns" });
        // There is one table row per column of the wider set, and the shorter side yields null
        // names. For example, 3 columns against 2 give a third row with a null second name.
        var iterationCount = Math.Max(firstColumns.Count(), secondColumns.Count());
        for (var i = 0; i < iterationCount; i++)
        {
            var firstName = firstColumns.Skip(i).FirstOrDefault()?.ColumnName;
            var secondName = secondColumns.Skip(i).FirstOrDefault()?.ColumnName;
            tableFormatter.AddRow(new[] { firstName, secondName });
        }

        message += Environment.NewLine + Environment.NewLine + tableFormatter.GetTable();

        return message;
    }
}

public record SetsSchemaComparisonResult(bool SchemasCompatible, string? Message);
