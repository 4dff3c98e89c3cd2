/*
 * Selects strict or lenient matching when keys are compared.
 */
namespace OBVATO.Cat.Core.Expectations.Utils.SetsComparison;

public enum KeyComparisonMode
{
    Strict,
    Lenient
}
