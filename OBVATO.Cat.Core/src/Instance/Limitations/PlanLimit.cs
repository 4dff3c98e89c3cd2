/*
 * Limits a plan can set: the outputs allowed and the checks per day.
 */
namespace OBVATO.Cat.Core.Instance.Limitations;

public enum PlanLimit
{
    OutputsAllowed,
    ChecksPerDay
}
