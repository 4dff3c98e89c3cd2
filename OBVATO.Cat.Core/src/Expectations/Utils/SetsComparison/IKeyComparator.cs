/*
 * Compares the key values of two rows at the given positions and reports which key is higher.
 */
namespace OBVATO.Cat.Core.Expectations.Utils.SetsComparison;

public interface IKeyComparator
{
    KeyComparisonResult Compare(object?[] firstRow, object?[] secondRow, int[] keyPositions);
}
