namespace OBVATO.Cat.Core.Instance;

/// <summary>
/// The texts about the plan in effect.
/// </summary>
public static class PlanMessages
{
    /// <summary>
    /// CAT Portal named a plan this build of CAT does not know; CAT runs on the Starter plan.
    /// </summary>
    public static string UnrecognizedPlan(string planCode)
        => $"CAT Portal reported the plan '{planCode}', which this version of CAT does not recognise, so CAT runs on the {Plan.Starter} plan. " +
           "Update CAT to the latest version to use your plan.";
}
