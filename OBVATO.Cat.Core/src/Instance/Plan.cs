/*
 * Plan levels with explicit numbers. No member uses 4, and Team is 5.
 */
namespace OBVATO.Cat.Core.Instance;

public enum Plan
{
    Personal = 0,
    Business = 1,
    Enterprise = 2,
    Starter = 3,
    Team = 5
}
