namespace OBVATO.Cat.Core.Utils.FilePathResolver;

/// <summary>
/// A utility for resolving relative paths to absolute ones.
/// </summary>
public class PathResolver
	: IPathResolver
{
	/// <summary>
	/// The WORKDIR path used by containers.
	/// </summary>
	public static string? GlobalWorkingDirectory;

	/// <exception cref="PathResolverException">The global working directory is not set.</exception>
	public string Resolve(string pathToResolve)
	{
		if (GlobalWorkingDirectory is null)
		{
			throw new PathResolverException("The global working directory path is not set.");
		}

		// Absolute inputs ignore the working directory through Path.Combine. GetFullPath
		// normalizes ".." segments.
		return Path.GetFullPath(Path.Combine(GlobalWorkingDirectory, pathToResolve));
	}

	public void SetGlobalWorkingDirectory(string globalWorkingDirectory)
	{
		GlobalWorkingDirectory = globalWorkingDirectory;
	}

	public string? GetGlobalWorkingDirectory()
	{
		return GlobalWorkingDirectory;
	}
}
