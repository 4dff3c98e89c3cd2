/*
 * Classifies a provided project path as empty, the current directory, or an absolute or relative
 * file or directory.
 */
namespace OBVATO.Cat.Core.Projects
{
    public enum ProvidedProjectPathType
    {
        Empty,
        CurrentDirectory,
        AbsoluteFile,
        AbsoluteDirectory,
        RelativeFile,
        RelativeDirectory
    }
}
