/*
 * Holds a claim outcome: a grant flag, slot strings and display names keyed by string.
 */
namespace OBVATO.Cat.Core
{
    public sealed record TechnologyClaimResult(System.Boolean Granted, System.String[] Slots, System.Collections.Generic.IReadOnlyDictionary<System.String, System.String> SlotDisplayNames);
}
