/*
 * Result of comparing two rows' keys: one side is higher, or both are equal.
 */
namespace OBVATO.Cat.Core.Expectations.Utils.SetsComparison;

public enum KeyComparisonResult
{
    FirstHasHigherKey,
    SecondHasHigherKey,
    BothHaveSameKey
}
