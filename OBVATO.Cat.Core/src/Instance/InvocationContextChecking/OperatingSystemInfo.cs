namespace OBVATO.Cat.Core.Instance.InvocationContextChecking;

/// <summary>
/// The operating system family (Windows, Linux, macOS, ...) and its version description.
/// </summary>
public sealed record OperatingSystemInfo(string Platform, string OsVersion);
