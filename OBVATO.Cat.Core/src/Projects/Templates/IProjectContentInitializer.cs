/*
 * Creates project content in a target directory from a template directory, with commented and
 * overwrite flags.
 */
namespace OBVATO.Cat.Core.Projects.Templates
{
    public interface IProjectContentInitializer
    {
        void InitializeProject(string templateDirectory, string targetDirectory, string projectName, bool commented, bool overwrite);
    }
}
