namespace OBVATO.Cat.Core.Instance;

/// <summary>
/// Interface for detecting the current runtime platform.
/// </summary>
public interface IPlatformDetector
{
    /// <summary>
    /// Detect the current runtime platform.
    /// </summary>
    /// <returns>The detected platform name</returns>
    string? DetectPlatform();
}
