/*
 * Records where the key columns sit and what they are called in each of the two compared sets.
 */
namespace OBVATO.Cat.Core.Expectations.Utils.SetsComparison;

public sealed record KeyColumnsLocation(int[] KeyPositions, string[] FirstSetKeyNames, string[] SecondSetKeyNames)
{
    public int[] KeyPositions { get; init; } = KeyPositions;
    public string[] FirstSetKeyNames { get; init; } = FirstSetKeyNames;
    public string[] SecondSetKeyNames { get; init; } = SecondSetKeyNames;
}
