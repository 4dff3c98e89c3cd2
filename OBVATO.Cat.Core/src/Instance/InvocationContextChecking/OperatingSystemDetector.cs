using System.Runtime.InteropServices;

namespace OBVATO.Cat.Core.Instance.InvocationContextChecking;

/// <summary>
/// Reads the operating system this process runs on.
/// </summary>
public class OperatingSystemDetector : IOperatingSystemDetector
{
    public OperatingSystemInfo DetectOperatingSystem()
    {
        string platform =
            OperatingSystem.IsWindows() ? "Windows" :
            OperatingSystem.IsLinux() ? "Linux" :
            OperatingSystem.IsMacOS() ? "macOS" :
            OperatingSystem.IsFreeBSD() ? "FreeBSD" :
            Environment.OSVersion.Platform.ToString();

        return new OperatingSystemInfo(platform, RuntimeInformation.OSDescription.Trim());
    }
}
