/*
 * Builds an InvocationContext from a CatTool value and a tool version string.
 */
namespace OBVATO.Cat.Core.Instance.InvocationContextChecking;

public interface IInvocationContextExtractor
{
    InvocationContext Extract(CatTool catTool, string toolVersion);
}
