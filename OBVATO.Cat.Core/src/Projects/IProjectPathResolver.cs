
/*
 * Resolves a provided path string into ProjectPathInfo.
 */
namespace OBVATO.Cat.Core.Projects
{
    public interface IProjectPathResolver
    {
        ProjectPathInfo GetProjectPathInfo(string providedPath);
    }
}
