/*
 * Telemetry event for opening a project, recording the error action, whether templates were
 * expanded, and how the project path was given.
 */
using Serilog.Events;
using OBVATO.Cat.Core.Projects;

namespace OBVATO.Cat.Core.Telemetry.Events;

internal class OpenProjectEvent : ProjectSnapshottingEvent
{

    public string ErrorAction { get; set; } = string.Empty;

    public bool TemplatesExpanded { get; set; } = true;

    public ProvidedProjectPathType? PathType { get; set; }


    public override string EventCode => "open_project";

    public override void LoadFromProject(Project project)
    {
        // The base snapshot is taken first, then the path type. A project with no ProjectPathInfo
        // leaves PathType null.
        base.LoadFromProject(project);
        PathType = project.ProjectPathInfo?.ProvidedProjectPathType;
    }
}
