/*
 * Passes the template code, project name, target directory and option flags to the project
 * initializer. The initializer returns the written project file's path and a template code. The
 * path is exposed to the caller, and the returned code is written onto the telemetry event and
 * into the log. The event's options come straight from the parameters, so they do not depend on
 * the job's outcome.
 */
using OBVATO.Cat.Core.Projects.Templates;
using OBVATO.Cat.Core.Telemetry;
using OBVATO.Cat.Core.Telemetry.Events;
using Serilog;

namespace OBVATO.Cat.Core.Commands;

/// <summary>
/// Creates a project from a project template and reports where its project file was written.
/// </summary>
internal class NewProjectCommand : CatCommand
{
    private readonly IProjectInitializer projectInitializer;

    public NewProjectCommand(ILogger logger, ITelemetryService telemetryService, IProjectInitializer projectInitializer) : base(logger, telemetryService)
    {
        this.projectInitializer = projectInitializer;
    }

    /// <summary>
    /// The path of the created project file; null when creating failed.
    /// </summary>
    public string? ProjectFilePath { get; private set; }

    protected override string CommandName => "new_project";
    protected override string ErrorMessage => "Failed to create a new project.";

    private NewProjectCommandParameters Parameters => CatCommandParameters as NewProjectCommandParameters
                                                      ?? throw new Exception("Expected NewProjectCommandParameters");

    protected override void CreateTelemetryEvent()
    {
        telemetryEvent = new NewProjectEvent
        {
            Commented = Parameters.Commented,
            Overwrite = Parameters.Overwrite,
            Online = Parameters.Online,
            WrapInDirectory = Parameters.WrapInDirectory
        };
    }

    protected override void PerformJob()
    {
        // The template code recorded afterwards is the one the initializer returns, not the one
        // passed in.
        var (projectFilePath, templateCode) = projectInitializer.InitializeProject(Parameters.TemplateCode, Parameters.ProjectName,
            Parameters.TargetDirectory, Parameters.Commented, Parameters.Overwrite, Parameters.Online, Parameters.WrapInDirectory);

        ProjectFilePath = projectFilePath;
        // A pattern check, so an event of another type is simply left untagged instead of throwing
        // as the other commands' casts do.
        if (telemetryEvent is NewProjectEvent newProjectEvent)
        {
            newProjectEvent.TemplateCode = templateCode;
        }

        logger.Information("A new project was created from the template '{templateCode}': {projectFile}", templateCode, projectFilePath);
    }

    /// <summary>
    /// Empty because every field of the event is already filled in CreateTelemetryEvent and
    /// PerformJob.
    /// </summary>
    protected override void CollectTelemetry()
    {
    }
}
