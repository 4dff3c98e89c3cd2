/*
 * The side a query belongs to: first or second.
 */
namespace OBVATO.Cat.Core.Projects
{
    public enum QuerySide
    {
        First,
        Second,
    }
}
