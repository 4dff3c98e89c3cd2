/*
 * Classifies a difference between two compared sets, by row or by column and by side.
 */
namespace OBVATO.Cat.Core.Expectations.Utils.SetsComparison;

public enum DifferenceType
{
    MissingInFirst,
    MissingInSecond,
    DifferentValues,
    InconclusiveFirst,
    IncocnlusiveSecond,
    ColumnMissingInFirst,
    ColumnMissingInSecond,
    DifferentColumnValuesInFirst,
    DifferentColumnValuesInSecond
}
