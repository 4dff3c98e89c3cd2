/*
 * Returns a nullable scheduler name and, separately, a read-only chain of process names.
 */
namespace OBVATO.Cat.Core.Instance.InvocationContextChecking;

public interface ISchedulerDetector
{
    string? DetectScheduler();

    IReadOnlyList<string> GetProcessNameChain();
}
