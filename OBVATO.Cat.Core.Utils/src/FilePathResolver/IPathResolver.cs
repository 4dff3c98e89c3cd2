/*
 * Contract for resolving paths against a settable global working directory.
 */
namespace OBVATO.Cat.Core.Utils.FilePathResolver;

public interface IPathResolver
{
	string Resolve(string pathToResolve);
	void SetGlobalWorkingDirectory(string globalWorkingDirectory);
	string? GetGlobalWorkingDirectory();
}
