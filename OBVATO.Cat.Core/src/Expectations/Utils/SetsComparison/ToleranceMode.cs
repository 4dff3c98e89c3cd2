/*
 * Says whether a tolerance is an absolute amount or a percentage.
 */
namespace OBVATO.Cat.Core.Expectations.Utils.SetsComparison;

public enum ToleranceMode
{
    Absolute,
    Percent
}
