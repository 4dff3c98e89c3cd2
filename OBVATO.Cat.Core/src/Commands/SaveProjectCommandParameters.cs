using OBVATO.Cat.Core.Projects;

namespace OBVATO.Cat.Core.Commands;

/// <summary>
/// The project to save and the file it is written to.
/// </summary>
internal class SaveProjectCommandParameters : CatCommandParameters
{
    public required Project Project { get; init; }
    public required string ProjectFilePath { get; init; }
}
