/*
 * Saves a Project asynchronously and returns a Task.
 */
namespace OBVATO.Cat.Core.Projects.Persistence;

public interface IProjectSaver
{
    Task SaveProjectAsync(Project project);
}
