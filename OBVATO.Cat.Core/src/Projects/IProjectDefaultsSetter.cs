/*
 * Applies default values to a Project.
 */
namespace OBVATO.Cat.Core.Projects
{
    public interface IProjectDefaultsSetter
    {
        void SetDefaults(Project project);
    }
}
