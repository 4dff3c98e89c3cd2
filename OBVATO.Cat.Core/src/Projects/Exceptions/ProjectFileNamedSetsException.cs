/*
 * Adds nothing to ProjectFileException; its one constructor passes path, message and inner
 * exception straight through.
 */
using OBVATO.Cat.Core.Exceptions;

namespace OBVATO.Cat.Core.Projects.Exceptions;

public class ProjectFileNamedSetsException : ProjectFileException
{
    public ProjectFileNamedSetsException(string projectFilePath, string message, Exception innerException) : base(projectFilePath, message, innerException)
    {
    }
}
