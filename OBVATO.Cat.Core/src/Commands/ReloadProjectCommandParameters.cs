using OBVATO.Cat.Core.Projects;

namespace OBVATO.Cat.Core.Commands;

/// <summary>
/// The open project, read again from its file with the options it was opened with.
/// </summary>
internal class ReloadProjectCommandParameters : CatCommandParameters
{
    public required Project Project { get; init; }
    public bool LoadDataSources { get; init; } = true;
    public bool LoadTests { get; init; } = true;
    public ErrorAction ErrorAction { get; init; } = ErrorAction.Stop;
    public bool ExpandTemplates { get; init; } = true;
}
