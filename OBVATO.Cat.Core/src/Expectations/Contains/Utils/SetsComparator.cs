/*
 * Checks containment between two providers. It compares schemas first, then runs a key-based or
 * keyless comparator, handing it the superset as its first provider. When the superset is the
 * test's second query, the errors are translated back so each error names the test's own sides.
 */
using OBVATO.Cat.Core.Expectations.Utils.SetsComparison;
using OBVATO.Cat.Core.Providers;
using OBVATO.Cat.Core.Projects;
using Serilog;

namespace OBVATO.Cat.Core.Expectations.Contains.Utils;

public class SetsComparator
{
    readonly SetsSchemaComparator setsSchemaComparator;
    readonly ILogger logger;
    readonly IKeyColumnsLocator keyColumnsLocator;
    readonly IKeyComparator keyComparator;

    public SetsComparator(
        SetsSchemaComparator setsSchemaComparator,
        ILogger logger,
        IKeyColumnsLocator keyColumnsLocator,
        IKeyComparator keyComparator)
    {
        this.setsSchemaComparator = setsSchemaComparator;
        this.logger = logger;
        this.keyColumnsLocator = keyColumnsLocator;
        this.keyComparator = keyComparator;
    }

    public SetsComparisonResult CompareSets(Provider firstProvider, Provider secondProvider,
        ValueComparatorSettings valueComparatorSettings, int maximumErrorsLogged, short maximumSampleColumnLength,
        string? keyColumnName = null, QuerySide superSetQuerySide = QuerySide.First)
    {
        var schemaComparison = setsSchemaComparator.CompareSets(firstProvider, secondProvider);
        // Incompatible schemas return failure with only the schema message, and no rows are read.
        if (schemaComparison.SchemasCompatible == false)
        {
            return new SetsComparisonResult(false, null, null, schemaComparison.Message);
        }

        if (keyColumnName != null)
        {
            logger.Verbose("Key was provided ({key}), going to compare using key.", keyColumnName);
            // Same ordering as the keyless case below: the superset goes first and the other side
            // second.
            var containsKeyComparator = new ContainsKeyComparator(
                superSetQuerySide == QuerySide.Second ? secondProvider : firstProvider,
                superSetQuerySide == QuerySide.Second ? firstProvider : secondProvider,
                valueComparatorSettings,
                maximumErrorsLogged, maximumSampleColumnLength, keyColumnName, logger,  keyColumnsLocator, keyComparator);
            return InFirstAndSecondTerms(containsKeyComparator.Compare(), superSetQuerySide);
        }
        
        logger.Verbose("Key was not provided.");
        var noKeyComparator = new ContainsNoKeyComparator(
            firstProvider: superSetQuerySide == QuerySide.Second ? secondProvider : firstProvider,
            secondProvider: superSetQuerySide == QuerySide.Second ? firstProvider : secondProvider,
            valueComparatorSettings,
            maximumErrorsLogged, maximumSampleColumnLength);
        return InFirstAndSecondTerms(noKeyComparator.Compare(), superSetQuerySide);
    }

    /// <summary>
    /// The comparators take the superset as their first set. When the superset is the second query,
    /// the differences are turned back to the test's own first and second set, so the message names
    /// the right side.
    /// </summary>
    private static SetsComparisonResult InFirstAndSecondTerms(SetsComparisonResult result, QuerySide superSetQuerySide)
    {
        // Results from a First superset, and results with no error collection, need no
        // translation.
        if (superSetQuerySide != QuerySide.Second || result.Errors is null)
        {
            return result;
        }

        var swapped = result.Errors;
        // The with-expression swaps only the two header arrays and keeps every other setting.
        var errors = new ErrorCollection(swapped.Settings with { HeadersFirst = swapped.Settings.HeadersSecond, HeadersSecond = swapped.Settings.HeadersFirst });
        foreach (var error in swapped.Errors)
        {
            if (error.DifferenceType == DifferenceType.DifferentValues)
            {
                // The rows are exchanged so FirstRow again belongs to the test's first query. The
                // key passes on only when it is an object[], and is null otherwise.
                errors.Add(error.SecondRow!, error.FirstRow!, error.KeyValue as object[], error.IndexesOfNonMatchingColumns);
            }
            else
            {
                // Missing sides are flipped. For example, MissingInFirst from the comparator means
                // missing in the superset, which is the test's second query, so it becomes
                // MissingInSecond. The row is whichever side is non-null.
                errors.Add(error.DifferenceType == DifferenceType.MissingInFirst ? DifferenceType.MissingInSecond : DifferenceType.MissingInFirst,
                    (error.FirstRow ?? error.SecondRow)!, error.KeyValue as object[]);
            }
        }

        // Completion, together with its SubsetOnly flag, is copied onto the rebuilt collection
        // only when the original scan completed.
        if (swapped.WasScanComplete)
        {
            errors.SetScanAsCompleted(swapped.SubsetOnly);
        }

        // Every other field of the result is kept as it was.
        return result with { Errors = errors };
    }
}
