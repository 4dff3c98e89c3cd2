using OBVATO.Cat.Core.Projects;
using OBVATO.Cat.Core.Telemetry;
using OBVATO.Cat.Core.Telemetry.Events;
using Serilog;

namespace OBVATO.Cat.Core.Commands;

/// <summary>
/// Opens a project file: sets the working directory to its folder, parses it, loads its data sources, queries and tests, and expands
/// its test templates.
/// </summary>
internal class OpenProjectCommand : CatCommand
{
    private readonly ProjectOpener projectOpener;

    public OpenProjectCommand(ILogger logger, ITelemetryService telemetryService, ProjectOpener projectOpener) : base(logger, telemetryService)
    {
        this.projectOpener = projectOpener;
    }

    /// <summary>
    /// The opened project; null when opening failed.
    /// </summary>
    public Project? Project { get; private set; }

    protected override string CommandName => "open_project";
    protected override string ErrorMessage => "Failed to open the project.";

    private OpenProjectCommandParameters Parameters => CatCommandParameters as OpenProjectCommandParameters
                                                      ?? throw new Exception("Expected OpenProjectCommandParameters");

    protected override void CreateTelemetryEvent()
    {
        telemetryEvent = new OpenProjectEvent
        {
            ErrorAction = Parameters.ErrorAction.ToString(),
            TemplatesExpanded = Parameters.ExpandTemplates
        };
    }

    protected override void PerformJob()
    {
        Project = projectOpener.Open(Parameters.ProjectFilePath, Parameters.LoadDataSources, Parameters.LoadTests, Parameters.ErrorAction,
            Parameters.ExpandTemplates);
    }

    protected override void CollectTelemetry()
    {
        OpenProjectEvent openProjectEvent = telemetryEvent as OpenProjectEvent ?? throw new Exception();
        if (Project != null)
        {
            openProjectEvent.LoadFromProject(Project);
        }
    }
}
