/*
 * Detects the platform and returns its name as a string.
 */
namespace OBVATO.Cat.Core.Instance.InvocationContextChecking;

public interface IPlatformDetector
{
    string DetectPlatform();
}
