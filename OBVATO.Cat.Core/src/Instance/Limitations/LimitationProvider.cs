namespace OBVATO.Cat.Core.Instance.Limitations;

/// <summary>
/// Gives the <see cref="Limitation"/> of each plan and keeps the one of the plan in effect. Until the plan in effect is
/// known, the limits are those of the unpaid Starter plan.
/// </summary>
public class LimitationProvider : ILimitationProvider
{
    /// <summary>
    /// The plans a sign-in to CAT Portal gives.
    /// </summary>
    private static readonly Plan[] SignInPlans = [Plan.Starter, Plan.Team];

    private volatile Limitation currentLimitations;

    public LimitationProvider()
    {
        currentLimitations = GetLimitationForPlan(Plan.Starter);
    }

    public Limitation CurrentLimitations => currentLimitations;

    public void RecomputeLimitations(Plan effectivePlan)
    {
        currentLimitations = GetLimitationForPlan(effectivePlan);
    }

    public Limitation GetLimitationForPlan(Plan plan) => plan switch
    {
        Plan.Personal => new Limitation(plan) { InteractiveUsageOnly = true, MaximumNumberOfThreads = 1 },
        Plan.Business => new Limitation(plan) { MaximumNumberOfTestsPerRun = 600, MaximumNumberOfThreads = 2 },
        Plan.Enterprise => new Limitation(plan),
        Plan.Starter => new Limitation(plan) { ChecksPerDay = Limitation.StarterChecksPerDayOffline },
        Plan.Team => new Limitation(plan),
        _ => throw new ArgumentOutOfRangeException(nameof(plan), plan, "Unknown plan.")
    };

    /// <summary>
    /// Whether the plan of a sign-in (Starter or Team) lets <paramref name="tool"/> run.
    /// </summary>
    public bool SignInCanUnlock(CatTool tool)
        => SignInPlans.Any(plan =>
            GetLimitationForPlan(plan).CheckToolIsAllowed(new LimitationContext(tool, new Version(0, 0, 0), plan)).CheckPassed);
}
