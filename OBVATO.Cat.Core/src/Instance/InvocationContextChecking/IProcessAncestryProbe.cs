/*
 * Returns process ancestors as a read-only list, bounded by the maxDepth argument.
 */
namespace OBVATO.Cat.Core.Instance.InvocationContextChecking;

public interface IProcessAncestryProbe
{
    IReadOnlyList<ProcessAncestor> WalkAncestry(int maxDepth);
}
