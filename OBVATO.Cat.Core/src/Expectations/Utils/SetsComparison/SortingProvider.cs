using OBVATO.Cat.Core.Providers;
using Serilog;
using System.Collections.Generic;
using System.Diagnostics;

namespace OBVATO.Cat.Core.Expectations.Utils.SetsComparison;

/// <summary>
/// Wraps an inner provider in a read-only provider that emits its rows sorted by the key columns.
/// On the first read the inner provider is loaded into memory and sorted, then rows are served from the sorted list.
/// </summary>
internal class SortingProvider : Provider
{
    /// <summary>
    /// Number of rows above which the loaded provider is considered large; sorting it in memory is then likely to be slow.
    /// </summary>
    private const int rowCountWarningThreshold = 1_000_000;

    private readonly Provider inner;
    private readonly IComparer<object[]> rowComparer;
    private readonly string setName;
    /// <summary>
    /// Null until the first Read, after which it holds the whole inner set.
    /// </summary>
    private List<object[]>? sortedRows;
    /// <summary>
    /// Nothing in this class resets it, so the sorted rows are served only once.
    /// </summary>
    private int nextRowIndex;

    public override string? ProbeQuery => null;

    /// <param name="inner">The (not yet initialized) provider to sort.</param>
    /// <param name="sortPositions">Zero-based indices of the key columns, the leading sort columns.</param>
    /// <param name="keyComparator">The comparator deciding the order of the key columns.</param>
    /// <param name="setName">"first" or "second", used in log messages.</param>
    public SortingProvider(Provider inner, int[] sortPositions, IKeyComparator keyComparator, string setName, ILogger logger)
        : base(inner.Settings, inner.Context, logger)
    {
        this.inner = inner;
        this.setName = setName;
        rowComparer = new KeyRowComparer(keyComparator, sortPositions);
    }

    protected override void InitializeProtected()
    {
        if (!inner.IsInitialized)
        {
            inner.Initialize();
        }

        // Exposes the inner provider's columns so schema checks see the same columns as on the
        // unsorted set.
        Columns = inner.Columns;
    }

    protected override bool ReadProtected()
    {
        // The inner set is loaded and sorted on the first Read, not during Initialize.
        sortedRows ??= LoadAndSort();

        if (nextRowIndex >= sortedRows.Count)
        {
            return false;
        }

        var row = sortedRows[nextRowIndex++];
        // Values are copied into the base row buffer. Only the shorter of the two lengths is
        // copied, so a length mismatch does not throw.
        Array.Copy(row, CurrentData!, Math.Min(row.Length, CurrentData!.Length));

        return true;
    }

    public override void Destroy()
    {
    }

    private List<object[]> LoadAndSort()
    {
        logger.Debug("{context} - loading the {setName} set into memory in order to sort it.", Context, setName);

        var stopwatch = Stopwatch.StartNew();
        var rows = new List<object[]>();
        while (inner.Read())
        {
            rows.Add(inner.CurrentData!);
        }

        logger.Information("{context} - sorting the {setName} set, {rowCount} rows.", Context, setName, rows.Count);

        // Only a warning; the set is still sorted in memory.
        if (rows.Count > rowCountWarningThreshold)
        {
            logger.Warning("{context} - the {setName} set has {rowCount} rows, which is a lot to sort in memory. " +
                "Consider sorting the data in the source with an ORDER BY clause and switching Sort Data off.", Context, setName, rows.Count);
        }

        // List.Sort is not stable, so rows with equal keys may come out in any order.
        rows.Sort(rowComparer);
        stopwatch.Stop();
        logger.Information("{context} - the {setName} set is sorted, {rowCount} rows in {durationMilliseconds} ms.", Context, setName, rows.Count, stopwatch.ElapsedMilliseconds);

        return rows;
    }
}
