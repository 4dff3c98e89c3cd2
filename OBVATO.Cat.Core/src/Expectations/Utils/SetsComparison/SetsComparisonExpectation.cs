using OBVATO.Cat.Core.Executors;
using OBVATO.Cat.Core.Projects;
using OBVATO.Cat.Core.Providers;
using OBVATO.Cat.Core.Telemetry.Events;
using Serilog;

namespace OBVATO.Cat.Core.Expectations.Utils.SetsComparison;

/// <summary>
/// Base for expectations that open two sets, optionally sort them by key, and report differences by
/// category.
/// </summary>
public abstract class SetsComparisonExpectation : Expectation
{
    public SetsComparisonExpectation(
        ExpectationSettings testSettings,
        IProviderFactory providerFactory,
        string context,
        ILogger logger,
        IConnectionManager connectionManager)
        : base(testSettings, providerFactory, context, logger, connectionManager)
    {
    }

    /// <summary>
    /// Tallies errors and sets scan telemetry fields and scan outcome known from the provided
    /// collection of <paramref name="errors"/> of differences found during set comparison.
    /// </summary>
    /// <param name="errors">Errors found during set comparison.</param>
    protected void ApplyComparisonTelemetry(ErrorCollection errors)
    {
        // Tally is static and separate, so the counts and outcome can be computed without changing
        // this instance.
        var (missingInFirst, missingInSecond, differentValues, unclassified, scanOutcome) =
            Tally(errors);

        LoggedMissingInFirst = missingInFirst;
        LoggedMissingInSecond = missingInSecond;
        LoggedDifferentValues = differentValues;
        LoggedUnclassified = unclassified;
        Scan = scanOutcome;
    }

    /// <summary>
    /// Tallies differences into category counts and a scan outcome - without touching
    /// <c>this</c>.
    /// </summary>
    internal static (int MissingInFirst, int MissingInSecond, int DifferentValues, int Unclassified, ScanOutcome Scan) Tally(ErrorCollection errors)
    {
        var missingInFirst = errors.Errors.Count(e => e.DifferenceType == DifferenceType.MissingInFirst);
        var missingInSecond = errors.Errors.Count(e => e.DifferenceType == DifferenceType.MissingInSecond);
        var differentValues = errors.Errors.Count(e => e.DifferenceType == DifferenceType.DifferentValues);
        // Column-level differences are counted as unclassified. Any other difference type is
        // counted in no category.
        var unclassified = errors.Errors.Count(e =>
            e.DifferenceType is DifferenceType.ColumnMissingInFirst
                or DifferenceType.ColumnMissingInSecond);

        // An incomplete scan gives Incomplete even when SubsetOnly is set. A complete scan gives SubsetOnly
        // only when SubsetOnly is set.
        var scanOutcome = errors.WasScanComplete
            ? (errors.SubsetOnly
                ? ScanOutcome.SubsetOnly
                : ScanOutcome.Complete)
            : ScanOutcome.Incomplete;

        return (missingInFirst, missingInSecond, differentValues, unclassified, scanOutcome);
    }

    protected Provider GetProvider(string name, DataSourceDefinition dataSource, string query,
        ConnectionSlot connectionSlot)
    {
        logger.Debug("{context} - getting the {name} provider.", Context, name);

        var providerParameters = new Row(Context);
        foreach (var keyValue in dataSource.Settings) providerParameters.Add(keyValue.Key, keyValue.Value);

        providerParameters.Add("Query", query);
        providerParameters.Add("Timeout", ExpectationSettings.TimeoutInSeconds);

        logger.Debug("{context} - trying to open set for the {name} query.", Context, name);
        logger.Debug("{context} - {name} query text: {queryText}", Context, name, query);

        Provider provider;
        try
        {
            provider = ProviderFactory.GetProvider(dataSource.ProviderTypeAndVersion, Context,
                providerParameters, dataSource.Name, connectionManager, connectionSlot);
            provider.Initialize();
        }
        catch (TimeoutException) { throw; }
        catch (Exception e)
        {
            throw new Exception($"Failed to open the {name} query.", e);
        }

        logger.Debug("{context} - {name} set is successfully open.", Context, name);

        // Only providers that opened successfully are added; a failed open adds nothing.
        providers.Add(provider);

        return provider;
    }

    /// <summary>
    /// This method exists to prevent an excessive number of allocations when both sets after sorting
    /// won't match - or even when the column count won't match between the sets. Sorting is not free, it
    /// takes time.
    /// If the column counts do not match, we *know* the error message that we get, no need to sort in this case.
    /// If the sets match - then sorting doesn't make difference - so, we are avoiding sorting when avoidable.
    /// We assume the case when sets match is more common - and avoid unnecessary allocations in this case.
    /// If the sets don't match, we fall to expensive sorting here, then perform all the required operations on
    /// the sorted sets.
    /// </summary>
    protected bool TrySortProviders(ref Provider firstProvider, ref Provider secondProvider, string key,
        IKeyColumnsLocator keyColumnsLocator,
        IKeyComparator lenientKeyComparator)
    {
        // With differing column counts, both references are left as given and unsorted.
        if (firstProvider.Columns.Count != secondProvider.Columns.Count)
        {
            logger.Debug("{context} - the sets have a different number of columns, there is nothing to sort.", Context);
            return false;
        }

        // A blank key sorts on every column in order: 3 columns give 0, 1, 2. Otherwise Locate
        // throws if the key does not resolve.
        int[] sortPositions = string.IsNullOrWhiteSpace(key)
            ? Enumerable.Range(0, firstProvider.Columns.Count).ToArray()
            : keyColumnsLocator.Locate(firstProvider.Headers, secondProvider.Headers, key)
                .KeyPositions;

        // The ref arguments are replaced by sorting wrappers, so callers must keep using the
        // returned references.
        firstProvider = SortProvider(firstProvider, sortPositions, lenientKeyComparator, "first");
        secondProvider = SortProvider(secondProvider, sortPositions, lenientKeyComparator, "second");
        return true;
    }


    /// <summary>
    /// Wraps the set in a sorting provider and initializes it - which extracts the whole query result
    /// and sorts it by specified columns' positions.
    /// </summary>
    /// <param name="provider">Provider to be sorted.</param>
    /// <param name="sortPositions">Positions of key columns.</param>
    /// <param name="keyComparator">An object which can compare keys.</param>
    /// <param name="name">Set name to improve log readability.</param>
    private Provider SortProvider(Provider provider, int[] sortPositions, IKeyComparator keyComparator,
        string name)
    {
        var sortedProvider = new SortingProvider(provider, sortPositions, keyComparator, name, logger);
        // Initialized before returning, so the caller always receives an already sorted set.
        sortedProvider.Initialize();
        return sortedProvider;
    }
}
