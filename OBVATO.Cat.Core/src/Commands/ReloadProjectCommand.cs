using OBVATO.Cat.Core.Projects;
using OBVATO.Cat.Core.Telemetry;
using OBVATO.Cat.Core.Telemetry.Events;
using Serilog;

namespace OBVATO.Cat.Core.Commands;

/// <summary>
/// Reads the open project again from its file, so changes made to the file or its lists since it was opened take effect.
/// </summary>
internal class ReloadProjectCommand : CatCommand
{
    private readonly ProjectOpener projectOpener;

    public ReloadProjectCommand(ILogger logger, ITelemetryService telemetryService, ProjectOpener projectOpener) : base(logger, telemetryService)
    {
        this.projectOpener = projectOpener;
    }

    /// <summary>
    /// The project as read again; null when reloading failed.
    /// </summary>
    public Project? Project { get; private set; }

    protected override string CommandName => "reload_project";
    protected override string ErrorMessage => "Failed to reload the project.";

    private ReloadProjectCommandParameters Parameters => CatCommandParameters as ReloadProjectCommandParameters
                                                        ?? throw new Exception("Expected ReloadProjectCommandParameters");

    protected override void CreateTelemetryEvent()
    {
        telemetryEvent = new ReloadProjectEvent();
    }

    protected override void PerformJob()
    {
        // A project that was never saved to a file (a new empty one) has nothing to be read again from.
        string projectFilePath = Parameters.Project.ProjectPathInfo?.ResolvedPath
                                 ?? throw new Exception("The open project has no project file to reload it from. Save it first.");

        logger.Information("Reloading the project from {projectFile}.", projectFilePath);
        Project = projectOpener.Open(projectFilePath, Parameters.LoadDataSources, Parameters.LoadTests, Parameters.ErrorAction,
            Parameters.ExpandTemplates);
    }

    protected override void CollectTelemetry()
    {
        ReloadProjectEvent reloadProjectEvent = telemetryEvent as ReloadProjectEvent ?? throw new Exception();
        if (Project != null)
        {
            reloadProjectEvent.LoadFromProject(Project);
        }
    }
}
