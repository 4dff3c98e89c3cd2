/*
 * Asynchronously saves a project's lists to disk under a working directory.
 */
namespace OBVATO.Cat.Core.Projects.Persistence;

public interface IListsSaver
{
    Task SaveListsToDiskAsync(Project project, string workingDirectory);
}
