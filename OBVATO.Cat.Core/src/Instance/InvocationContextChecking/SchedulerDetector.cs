namespace OBVATO.Cat.Core.Instance.InvocationContextChecking;

/// <summary>
/// Tells whether a scheduler started this process, from the chain of its parent processes:
/// <list type="bullet">
/// <item>cron and its kin (crond, anacron, atd, fcron) anywhere in the chain;</item>
/// <item>on Linux, a systemd unit (as a timer starts it): systemd in the chain, the <c>INVOCATION_ID</c> that systemd
/// gives the units it runs, and no controlling terminal;</item>
/// <item>on Windows, the Task Scheduler: its engine (taskeng) or the svchost that hosts the Schedule service.</item>
/// </list>
/// Returns the scheduler's name, or null when none is found.
/// </summary>
public class SchedulerDetector : ISchedulerDetector
{
    /// <summary>
    /// How far up the chain of parent processes the detector looks.
    /// </summary>
    private const int MaxDepth = 32;

    private static readonly HashSet<string> CronNames = new(StringComparer.OrdinalIgnoreCase) { "cron", "crond", "anacron", "atd", "fcron", "cronie" };

    private readonly IProcessAncestryProbe processAncestryProbe;
    private readonly IScheduleServiceProbe scheduleServiceProbe;

    public SchedulerDetector(IProcessAncestryProbe processAncestryProbe, IScheduleServiceProbe scheduleServiceProbe)
    {
        this.processAncestryProbe = processAncestryProbe;
        this.scheduleServiceProbe = scheduleServiceProbe;
    }

    public string? DetectScheduler()
    {
        IReadOnlyList<ProcessAncestor> ancestors = processAncestryProbe.WalkAncestry(MaxDepth);

        foreach (ProcessAncestor ancestor in ancestors)
        {
            if (CronNames.Contains(ancestor.Name))
            {
                return ancestor.Name.ToLowerInvariant();
            }

            if (OperatingSystem.IsWindows() &&
                (ancestor.Name.Equals("taskeng", StringComparison.OrdinalIgnoreCase) ||
                 (ancestor.Name.Equals("svchost", StringComparison.OrdinalIgnoreCase) && scheduleServiceProbe.HostsScheduleService(ancestor.ProcessId))))
            {
                return "Windows Task Scheduler";
            }
        }

        if (OperatingSystem.IsLinux() &&
            ancestors.Any(ancestor => ancestor.Name.Equals("systemd", StringComparison.Ordinal)) &&
            !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("INVOCATION_ID")) &&
            !HasControllingTerminal())
        {
            return "systemd";
        }

        return null;
    }

    public IReadOnlyList<string> GetProcessNameChain()
        => processAncestryProbe.WalkAncestry(MaxDepth).Select(ancestor => ancestor.Name).ToList();

    /// <summary>
    /// The tty_nr field of <c>/proc/self/stat</c> (the fifth after the name) is 0 for a process without a controlling
    /// terminal. When it cannot be read, a terminal is assumed, so nothing is refused on a guess.
    /// </summary>
    private static bool HasControllingTerminal()
    {
        try
        {
            string stat = File.ReadAllText("/proc/self/stat");
            string[] fields = stat[(stat.LastIndexOf(')') + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return fields.Length <= 4 || !int.TryParse(fields[4], out int ttyNumber) || ttyNumber != 0;
        }
        catch
        {
            return true;
        }
    }
}
