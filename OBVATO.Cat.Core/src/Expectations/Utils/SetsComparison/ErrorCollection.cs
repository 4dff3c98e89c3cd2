/*
 * Gathers the differences found during one set comparison, together with the settings used to
 * report them. Callers add errors through the two Add overloads, can record at most one
 * key-duplicity warning and one key-ordering warning, and mark the scan finished with
 * SetScanAsCompleted. ToString passes the whole collection to ErrorMessageBuilder to build the
 * final message.
 */
using System;
using System.Collections.Generic;

namespace OBVATO.Cat.Core.Expectations.Utils.SetsComparison;

public class ErrorCollection
{
    public readonly List<Error> Errors = [];

    public string? KeyDuplicityWarning { get; private set; }

    public string? KeyDecreasingWarning { get; private set; }

    public Error this[int index] => Errors[index];

    public bool WasScanComplete { get; private set; }

    public bool SubsetOnly { get; private set; }

    /// <summary>
    /// subsetOnly is stored together with the completion flag, so a later call overwrites both
    /// values.
    /// </summary>
    public void SetScanAsCompleted(bool subsetOnly = false)
    {
        WasScanComplete = true;
        SubsetOnly = subsetOnly;
    }

    public ErrorCollectionSettings Settings { get; private set; }

    public ErrorCollection(ErrorCollectionSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        Settings = settings;
    }

    /// <summary>
    /// The whole keyValues array, not a single element, becomes the error's KeyValue.
    /// </summary>
    public void Add(IEnumerable<object> firstRow, IEnumerable<object> secondRow, object[]? keyValues = null, int[]? indexesOfNonMatchingColumns = null)
    {
        ArgumentNullException.ThrowIfNull(firstRow, nameof(firstRow));
        ArgumentNullException.ThrowIfNull(secondRow, nameof(secondRow));

        Errors.Add(new Error(firstRow, secondRow, keyValues, indexesOfNonMatchingColumns));
    }

    public void Add(DifferenceType differenceType, IEnumerable<object> row, object[]? keyValues = null)
    {
        ArgumentNullException.ThrowIfNull(row, nameof(row));

        if (differenceType == DifferenceType.DifferentValues)
        {
            // Checked here so the caller gets this message instead of the Error constructor's
            // ArgumentException.
            throw new Exception($"Both rows need to be provided for difference of type '{nameof(DifferenceType.DifferentValues)}'.");
        }

        Errors.Add(new Error(differenceType, row, keyValues));
    }

    public bool Any() => Errors.Count != 0;

    public int Count => Errors.Count;

    public override string ToString()
    {
        return ErrorMessageBuilder.GetErrorMessage(this);
    }

    /// <summary>
    /// Only the first warning is kept; later calls return without changing it.
    /// </summary>
    public void SetDuplicityInKeyWarning(string warning)
    {
        if (KeyDuplicityWarning != null)
        {
            return;
        }

        KeyDuplicityWarning = warning;
    }

    /// <summary>
    /// Follows the same first-wins rule as the duplicity warning.
    /// </summary>
    public void SetDecreasingKeyWarning(string warning)
    {
        if (KeyDecreasingWarning != null)
        {
            return;
        }

        KeyDecreasingWarning = warning;
    }
}
