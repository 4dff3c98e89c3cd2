/*
 * Detects the operating system and returns it as OperatingSystemInfo.
 */
namespace OBVATO.Cat.Core.Instance.InvocationContextChecking;

public interface IOperatingSystemDetector
{
    OperatingSystemInfo DetectOperatingSystem();
}
