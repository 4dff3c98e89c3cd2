namespace OBVATO.Cat.Core.Executors.Initializers;

using OBVATO.Cat.Core.Projects;

/// <summary>
/// Decides which DuckDB data sources a query requires. When a DuckDB-backed source (Excel or
/// CSV) takes part in a query, every other DuckDB source that the query references by its
/// schema name must be opened with it.
/// </summary>
public static class DuckDbSourceSelector
{
    /// <summary>
    /// True when the data source is handled by the DuckDB initializer (Excel or CSV).
    /// </summary>
    public static bool IsDuckDbSource(DataSourceDefinition dataSource) =>
        ProviderInitializerMapper.GetInitializerForProvider(dataSource.ProviderTypeAndVersion) == typeof(DuckDbInitializer);

    /// <summary>
    /// The data sources that need connections opened for a query: the named DuckDB source
    /// itself (first), plus every other DuckDB source that the query references via its schema.
    ///
    /// When the named source is *not* DuckDB-backed it is returned on its own, unchanged.
    /// </summary>
    public static IReadOnlyList<DataSourceDefinition> Select(DataSourceDefinition named, IEnumerable<DataSourceDefinition> all, string query)
    {
        // Anything not handled by the DuckDB initializer is opened on its own, so companion lookup
        // is skipped and the query text is never read.
        if (!IsDuckDbSource(named))
            return new[] { named };

        // A null query matches no schema name, so only the named source is returned.
        var text = (query ?? string.Empty);

        // A companion is any other DuckDB source whose schema name appears anywhere in the query,
        // case-insensitively; a plain substring match can also pick up a schema name that is only
        // part of a longer word.
        var companions = all
            .Where(ds => !ReferenceEquals(ds, named))
            .Where(IsDuckDbSource)
            .Where(ds => !string.IsNullOrWhiteSpace(ds.Name)
                      && text.Contains(DuckDbSourceFiles.SchemaName(ds), StringComparison.OrdinalIgnoreCase));

        // The named source stays first, and companions follow in the order of all.
        return new[] { named }.Concat(companions).ToList();
    }

    /// <summary>
    /// Same as <see cref="Select"/>, but the data source is given by name (<c>FirstDataSource</c> /
    /// <c>SecondDataSource</c> of a <see cref="TestDefinition"/>) and looked up among
    /// <paramref name="all"/>. When the named source is not DuckDB-backed — or cannot be found
    /// at all — nothing is selected.
    /// </summary>
    public static IReadOnlyList<DataSourceDefinition> SelectForTestQuery(string dataSourceName, IEnumerable<DataSourceDefinition> all, string query)
    {
        if (string.IsNullOrEmpty(dataSourceName))
            return Array.Empty<DataSourceDefinition>();

        // If several sources share a matching name, the first one in all wins.
        var named = all.FirstOrDefault(ds => NameMatching.Same(ds.Name, dataSourceName));
        if (named is null)
            return Array.Empty<DataSourceDefinition>();

        // The filter only matters when the named source is not DuckDB-backed; in that case Select
        // returns it alone and this drops it, giving an empty list.
        return Select(named, all, query)
            .Where(IsDuckDbSource)
            .ToList();
    }

    /// <summary>
    /// Every DuckDB source that any of the given tests reads, or an empty list when no test does.
    ///
    /// This accounts for every DuckDB source a query references — not only the named one, but
    /// also each companion source referenced by its schema inside the query. The result keeps
    /// the order of <paramref name="all"/>.
    /// </summary>
    public static IReadOnlyList<DataSourceDefinition> SelectForTests(IEnumerable<TestDefinition> tests, IEnumerable<DataSourceDefinition> all)
    {
        // The sequence is materialized once because it is walked again for every test query and
        // once more at the end.
        var allList = all as IReadOnlyList<DataSourceDefinition> ?? all.ToList();
        // Without any DuckDB source there is nothing to open, so the tests are never scanned.
        if (!allList.Any(IsDuckDbSource))
            return Array.Empty<DataSourceDefinition>();

        // Reference equality keeps two distinct definitions with equal values as separate entries.
        var selected = new HashSet<DataSourceDefinition>(ReferenceEqualityComparer.Instance);
        foreach (var test in tests)
        {
            selected.UnionWith(SelectForTestQuery(test.FirstDataSource, allList, test.FirstQuery));
            selected.UnionWith(SelectForTestQuery(test.SecondDataSource, allList, test.SecondQuery));
        }

        // Filtering all, not the set, gives the order of all and drops duplicates.
        return allList.Where(selected.Contains).ToList();
    }
}
