/*
 * Holds the outcome of a SetIsEmpty evaluation: whether rows were found, the error count, the rows
 * kept for display, and whether the whole set was read.
 */
using System.Collections.Generic;

namespace OBVATO.Cat.Core.Expectations.SetIsEmpty.Utils;

public class SetIsEmptyResult
{
    public bool SetIsEmpty
    {
        get;
        set;
    }

    public bool ScannedEntireSet
    {
        get;
        set;
    }

    public int NumberOfErrorsFound
    {
        get;
        set;
    }

    /// <summary>
    /// Starts empty and is filled only up to the evaluator's stop count.
    /// </summary>
    public List<object[]> ErroneousRows
    {
        get;
        set;
    } = [];
}
