/*
 * Options for opening a project, each carrying an annotation for its caller. By default both lists
 * load, templates are expanded and the first error stops the open.
 */
using OBVATO.Cat.Core.Annotations;

namespace OBVATO.Cat.Core.Commands;

/// <summary>
/// What to open and how much of it to load.
/// </summary>
internal class OpenProjectCommandParameters : CatCommandParameters
{
    [Annotation("Path to the project file, or to a folder holding exactly one *.cat.yaml file. Empty means the current directory.")]
    public string? ProjectFilePath { get; init; }

    [Annotation("Loads the data sources and queries of the project.")]
    public bool LoadDataSources { get; init; } = true;

    [Annotation("Loads the tests and test templates of the project.")]
    public bool LoadTests { get; init; } = true;

    [Annotation("Whether to stop at the first error, carry on past it, or throw.")]
    public ErrorAction ErrorAction { get; init; } = ErrorAction.Stop;

    /// <summary>
    /// ProjectOpener expands templates only when LoadDataSources and LoadTests are both true, and
    /// it turns Throw into Stop for expansion.
    /// </summary>
    [Annotation("Generates the tests of every test template when the project is opened.")]
    public bool ExpandTemplates { get; init; } = true;
}
