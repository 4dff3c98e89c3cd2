using OBVATO.Cat.Core.Instance.InvocationContextChecking;

namespace OBVATO.Cat.Core.Instance.Limitations;

/// <summary>
/// The limits of one plan and the checks against them. A limit left null does not apply, and a check for which the
/// plan states no rule passes.
/// <list type="bullet">
/// <item>Personal: interactive use only (no CI/CD platform, no scheduler) and one execution thread.</item>
/// <item>Business: at most 600 tests per run and two execution threads.</item>
/// <item>Enterprise and Team: no limits.</item>
/// <item>Starter (unpaid): checks per day, counted by CAT Portal, which gives the number; when the portal cannot be
/// reached, this machine counts against <see cref="StarterChecksPerDayOffline"/>.</item>
/// </list>
/// </summary>
public sealed class Limitation
{
    /// <summary>
    /// The daily checks of the Starter plan that this machine allows when CAT Portal cannot be reached. Online, the
    /// portal's answer gives the number.
    /// </summary>
    public const int StarterChecksPerDayOffline = 100;

    public Limitation(Plan plan)
    {
        Plan = plan;
    }

    public Plan Plan { get; }

    /// <summary>
    /// Runs must be interactive: not started by a CI/CD platform nor by a scheduler.
    /// </summary>
    public bool InteractiveUsageOnly { get; init; }

    public int? ChecksPerDay { get; init; }

    public int? MaximumNumberOfThreads { get; init; }

    public int? MaximumNumberOfTestsPerRun { get; init; }

    /// <summary>
    /// No plan states a rule about which tool may run CAT, so every tool passes.
    /// </summary>
    public LimitationCheckResult CheckToolIsAllowed(LimitationContext context)
        => LimitationCheckResult.Passed();

    /// <summary>
    /// No plan states an expiry for a tool version, so no version is expired and the check passes.
    /// </summary>
    public LimitationCheckResult CheckIsExpired(LimitationContext context)
        => LimitationCheckResult.Passed();

    /// <summary>
    /// Passes (<c>CheckPassed</c> true) when the plan is about to expire, with the warning in <c>Message</c>. No plan states
    /// an expiry here, so nothing is about to expire and no warning is given.
    /// </summary>
    public LimitationCheckResult CheckIsExpiring(LimitationContext context)
        => new(false, "");

    /// <summary>
    /// Refuses a run started by a CI/CD platform or a scheduler when the plan allows interactive use only.
    /// </summary>
    public LimitationCheckResult CheckInteractiveUsage(LimitationContext context, InvocationContext invocationContext)
    {
        if (!InteractiveUsageOnly || invocationContext.IsInteractive)
        {
            return LimitationCheckResult.Passed();
        }

        string startedBy = invocationContext.CiCdPlatform is { } platform
            ? $"the CI/CD platform {platform}"
            : $"the scheduler {invocationContext.Scheduler}";

        return LimitationCheckResult.Failed(
            $"The {Plan} plan can be used only interactively (no schedules, no CI/CD), but this run was started by {startedBy}. " +
            "Consider upgrading to the Business or Enterprise plan.");
    }

    /// <summary>
    /// Fails when more threads are asked for than the plan allows; the caller then uses <see cref="MaximumNumberOfThreads"/>.
    /// </summary>
    public LimitationCheckResult CheckNumberOfThreads(LimitationContext context, int numberOfThreads)
    {
        if (MaximumNumberOfThreads is not int maximum || numberOfThreads <= maximum)
        {
            return LimitationCheckResult.Passed();
        }

        return LimitationCheckResult.Failed(
            $"The {Plan} plan allows at most {maximum} execution thread{(maximum == 1 ? "" : "s")}; " +
            $"{numberOfThreads} were requested, so {maximum} will be used.");
    }

    /// <summary>
    /// Today's checks: used, limit, left and when the count starts again.
    /// </summary>
    public string ChecksStatusLine(ChecksStatus status)
        => $"Checks today: {status.Used} of {status.Limit} used, {status.Left} left (the {Plan} plan). " +
           $"The count starts again at {status.ResetsAt:yyyy-MM-dd HH:mm}" +
           (status.Source == ChecksSource.Machine ? "; counted on this machine, as CAT Portal could not be reached." : ".");

    /// <summary>
    /// The run's summary line when some checks were not run because the day's limit was reached.
    /// </summary>
    public string ChecksLimitReachedSummary(int limit, int notGranted, DateTimeOffset resetsAt)
        => $"The daily limit of {limit} checks was reached: {notGranted} check{(notGranted == 1 ? " was" : "s were")} not run. " +
           $"The count starts again at {resetsAt:yyyy-MM-dd HH:mm}.";

    /// <summary>
    /// Why the remaining checks of a run stop once the granted checks are spent.
    /// </summary>
    public string ChecksLimitReachedMessage(int limit)
        => $"The daily limit of {limit} checks of the {Plan} plan is reached; the remaining checks are not run.";

    /// <summary>
    /// Why a run does not start at all: no check is left today.
    /// </summary>
    public string NoChecksLeftMessage(int limit, DateTimeOffset resetsAt)
        => $"No checks are left today: all {limit} checks of the {Plan} plan are used. " +
           $"The count starts again at {resetsAt:yyyy-MM-dd HH:mm}.";
}
