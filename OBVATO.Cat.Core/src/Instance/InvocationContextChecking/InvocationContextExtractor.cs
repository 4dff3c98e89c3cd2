using System.Reflection;

namespace OBVATO.Cat.Core.Instance.InvocationContextChecking;

/// <summary>
/// Reads the <see cref="InvocationContext"/> of this process: the CI/CD platform (<see cref="Instance.PlatformDetector"/>),
/// the scheduler, the AI agent host, the operating system and the versions of the tool and of CAT Core.
/// </summary>
public class InvocationContextExtractor : IInvocationContextExtractor
{
    private readonly Instance.IPlatformDetector platformDetector;
    private readonly ISchedulerDetector schedulerDetector;
    private readonly IAgentHostDetector agentHostDetector;
    private readonly IOperatingSystemDetector operatingSystemDetector;

    public InvocationContextExtractor(Instance.IPlatformDetector platformDetector, ISchedulerDetector schedulerDetector,
        IAgentHostDetector agentHostDetector, IOperatingSystemDetector operatingSystemDetector)
    {
        this.platformDetector = platformDetector;
        this.schedulerDetector = schedulerDetector;
        this.agentHostDetector = agentHostDetector;
        this.operatingSystemDetector = operatingSystemDetector;
    }

    public InvocationContext Extract(CatTool catTool, string toolVersion)
        => new(
            catTool,
            toolVersion,
            CoreVersion(),
            platformDetector.DetectPlatform(),
            agentHostDetector.Detect(),
            schedulerDetector.DetectScheduler(),
            operatingSystemDetector.DetectOperatingSystem());

    /// <summary>
    /// The informational version of CAT Core without its build metadata (after '+'), else its assembly version.
    /// </summary>
    private static string CoreVersion()
    {
        Assembly core = typeof(InvocationContextExtractor).Assembly;
        string? informational = core.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        return !string.IsNullOrWhiteSpace(informational)
            ? informational.Split('+')[0]
            : core.GetName().Version?.ToString() ?? "";
    }
}
