/*
 * Produces the YAML text of a project file from a Project.
 */
using OBVATO.Cat.Core.Providers;

namespace OBVATO.Cat.Core.Projects.Persistence
{
    public interface IProjectFileToYamlSerializer
    {
        string GetProjectFileYaml(Project project);
    }
}
