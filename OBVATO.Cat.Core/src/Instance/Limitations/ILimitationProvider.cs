/*
 * Computes and exposes limitations per Plan. SignInCanUnlock answers yes or no for a given tool.
 */
namespace OBVATO.Cat.Core.Instance.Limitations;

public interface ILimitationProvider
{
    void RecomputeLimitations(Plan effectivePlan);

    Limitation CurrentLimitations { get; }

    Limitation GetLimitationForPlan(Plan plan);

    bool SignInCanUnlock(CatTool tool);
}
