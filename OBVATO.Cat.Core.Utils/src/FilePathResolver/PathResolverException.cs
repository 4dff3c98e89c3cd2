/*
 * Message-only exception thrown when no global working directory is set.
 */
namespace OBVATO.Cat.Core.Utils.FilePathResolver;

public class PathResolverException
	: Exception
{
	public PathResolverException(string message)
		: base(message)
	{
	}
}
