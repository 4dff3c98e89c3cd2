/*
 * Returns a Project from an optional parameter. errorAction defaults to Stop.
 */
namespace OBVATO.Cat.Core.Projects.Providers;

public interface IProjectProvider
{
    Project GetProject(object? parameter = null, ErrorAction errorAction = ErrorAction.Stop);
}
