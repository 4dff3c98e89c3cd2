namespace OBVATO.Cat.Core.Instance.InvocationContextChecking;

/// <summary>
/// How this CAT process was started: by which tool and version, on which operating system, and whether a CI/CD
/// platform, a scheduler or an AI agent host stands behind it.
/// </summary>
/// <param name="AutomationPlatform">The platform <see cref="Instance.IPlatformDetector"/> found (a CI/CD platform or a
/// container runtime), or null when none.</param>
/// <param name="Scheduler">The scheduler that started the process (cron, systemd, Windows Task Scheduler), or null.</param>
public sealed record InvocationContext(
    CatTool CatTool,
    string ToolVersion,
    string CoreVersion,
    string? AutomationPlatform,
    AgentHost? AgentHost,
    string? Scheduler,
    OperatingSystemInfo OperatingSystemInfo)
{
    /// <summary>
    /// Platforms <see cref="Instance.PlatformDetector"/> reports that run containers rather than CI/CD pipelines.
    /// </summary>
    private static readonly HashSet<string> ContainerPlatforms = new(StringComparer.OrdinalIgnoreCase) { "Kubernetes", "Docker", "Podman" };

    /// <summary>
    /// The CI/CD platform behind the run, or null when the automation platform is none or only a container runtime.
    /// </summary>
    public string? CiCdPlatform => AutomationPlatform is { } platform && !ContainerPlatforms.Contains(platform) ? platform : null;

    /// <summary>
    /// Neither a CI/CD platform nor a scheduler started the run.
    /// </summary>
    public bool IsInteractive => CiCdPlatform is null && Scheduler is null;
}
