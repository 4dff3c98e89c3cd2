/*
 * Saves a project to a given path. It resolves the path to an absolute one, creates the folder,
 * makes that folder the global working directory and gives the project new path info. Only then
 * does it run the async saver synchronously. The folder and path info are set first so the
 * project's lists and relative paths resolve beside the new file. Telemetry is read from the
 * project afterwards.
 */
using OBVATO.Cat.Core.Projects;
using OBVATO.Cat.Core.Projects.Persistence;
using OBVATO.Cat.Core.Telemetry;
using OBVATO.Cat.Core.Telemetry.Events;
using OBVATO.Cat.Core.Utils.FilePathResolver;
using Serilog;

namespace OBVATO.Cat.Core.Commands;

/// <summary>
/// Writes the project file and its editable lists, so that opening the saved file gives the same project.
/// </summary>
internal class SaveProjectCommand : CatCommand
{
    private readonly IProjectSaver projectSaver;
    private readonly IPathResolver pathResolver;

    public SaveProjectCommand(ILogger logger, ITelemetryService telemetryService, IProjectSaver projectSaver, IPathResolver pathResolver) : base(logger, telemetryService)
    {
        this.projectSaver = projectSaver;
        this.pathResolver = pathResolver;
    }

    protected override string CommandName => "save_project";
    protected override string ErrorMessage => "Failed to save the project.";

    private SaveProjectCommandParameters Parameters => CatCommandParameters as SaveProjectCommandParameters
                                                      ?? throw new Exception("Expected SaveProjectCommandParameters");

    protected override void CreateTelemetryEvent()
    {
        telemetryEvent = new SaveProjectEvent();
    }

    protected override void PerformJob()
    {
        // A relative path resolves against the process's current directory at this moment:
        // "p.cat.yaml" becomes "<current directory>/p.cat.yaml".
        string projectFilePath = Path.GetFullPath(Parameters.ProjectFilePath);
        // GetDirectoryName returns null for a root path, which has no folder to save into.
        string directory = Path.GetDirectoryName(projectFilePath) ?? throw new Exception("Cannot save the project to " + projectFilePath + ".");
        // Does nothing if the folder already exists.
        Directory.CreateDirectory(directory);

        // The project is saved where it is asked to be, and from now on belongs to that file: its
        // lists and relative paths resolve beside it, as on opening.
        pathResolver.SetGlobalWorkingDirectory(directory);
        // ProvidedPath keeps the caller's text while ResolvedPath is absolute. The ".cat.yaml"
        // swap lets one extension strip remove both parts: "shop.cat.yaml" becomes "shop.yaml",
        // then "shop".
        Parameters.Project.ProjectPathInfo = new ProjectPathInfo
        {
            ProvidedPath = Parameters.ProjectFilePath,
            ResolvedPath = projectFilePath,
            ResolvedDirectory = directory,
            FileNameWithoutExtension = Path.GetFileNameWithoutExtension(projectFilePath.Replace(".cat.yaml", ".yaml")),
            ProvidedProjectPathType = Path.IsPathFullyQualified(Parameters.ProjectFilePath)
                ? ProvidedProjectPathType.AbsoluteFile
                : ProvidedProjectPathType.RelativeFile
        };

        logger.Information("Saving the project to {projectFile}.", projectFilePath);
        // Blocks until the save finishes; GetResult rethrows the save's own exception rather than
        // an AggregateException.
        projectSaver.SaveProjectAsync(Parameters.Project).GetAwaiter().GetResult();
    }

    protected override void CollectTelemetry()
    {
        SaveProjectEvent saveProjectEvent = telemetryEvent as SaveProjectEvent ?? throw new Exception();
        saveProjectEvent.LoadFromProject(Parameters.Project);
    }
}
