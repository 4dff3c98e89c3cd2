using Autofac.Features.Indexed;
using OBVATO.Cat.Core.Events;
using OBVATO.Cat.Core.Events.Messages;
using OBVATO.Cat.Core.Projects;
using OBVATO.Cat.Core.Projects.Loaders;
using OBVATO.Cat.Core.Projects.Providers;
using OBVATO.Cat.Core.Utils.FilePathResolver;
using Serilog;

namespace OBVATO.Cat.Core.Commands;

/// <summary>
/// Reads a project file and loads what it names - the steps that opening and reloading a project share.
/// </summary>
internal class ProjectOpener
{
    private readonly ILogger logger;
    private readonly IProjectPathResolver projectPathResolver;
    private readonly IPathResolver pathResolver;
    private readonly IIndex<ProjectProviderType, IProjectProvider> projectProviders;
    private readonly IProjectDefaultsSetter projectDefaultsSetter;
    private readonly IDataSourceLoader dataSourceLoader;
    private readonly IQueryLoader queryLoader;
    private readonly ITestLoader testLoader;
    private readonly ITestGenerator testGenerator;
    private readonly IEventAggregator eventAggregator;

    public ProjectOpener(ILogger logger, IProjectPathResolver projectPathResolver, IPathResolver pathResolver,
        IIndex<ProjectProviderType, IProjectProvider> projectProviders, IProjectDefaultsSetter projectDefaultsSetter,
        IDataSourceLoader dataSourceLoader, IQueryLoader queryLoader, ITestLoader testLoader, ITestGenerator testGenerator,
        IEventAggregator eventAggregator)
    {
        this.logger = logger;
        this.projectPathResolver = projectPathResolver;
        this.pathResolver = pathResolver;
        this.projectProviders = projectProviders;
        this.projectDefaultsSetter = projectDefaultsSetter;
        this.dataSourceLoader = dataSourceLoader;
        this.queryLoader = queryLoader;
        this.testLoader = testLoader;
        this.testGenerator = testGenerator;
        this.eventAggregator = eventAggregator;
    }

    /// <summary>
    /// Resolves <paramref name="providedPath"/> (a file, or a folder holding exactly one <c>*.cat.yaml</c>; empty means the current directory),
    /// makes the project's folder the working directory every relative path resolves against, then parses the file and loads its lists.
    /// </summary>
    public Project Open(string? providedPath, bool loadDataSources, bool loadTests, ErrorAction errorAction, bool expandTemplates)
    {
        ProjectPathInfo pathInfo = projectPathResolver.GetProjectPathInfo(providedPath ?? "");
        logger.Information("Opening the project {projectFile}.", pathInfo.ResolvedPath);

        // Every file the project names (lists, data files, outputs) is relative to the project's folder.
        pathResolver.SetGlobalWorkingDirectory(pathInfo.ResolvedDirectory);

        Project project = projectProviders[ProjectProviderType.YamlFileProjectProvider].GetProject(pathInfo.ResolvedPath, errorAction)
                          ?? throw new Exception("Failed to read the project file " + pathInfo.ResolvedPath + ".");
        project.ProjectPathInfo ??= pathInfo;

        projectDefaultsSetter.SetDefaults(project);

        if (loadDataSources)
        {
            project.DataSources = dataSourceLoader.Load(project.DataSourceLists).ToList();
            project.Queries = queryLoader.Load(project.QueryLists);
            ProjectNamesValidator.EnsureUnique(project.DataSources, project.Queries);
        }

        if (loadTests)
        {
            project.Tests = testLoader.Load(project.TestLists, out IEnumerable<TestDefinition> testTemplates).ToList();
            project.TestTemplates = testTemplates.ToList();
        }

        // Templates run queries, so they are expanded only when the data sources are there too.
        if (expandTemplates && loadDataSources && loadTests && project.TestTemplates.Count > 0)
        {
            // Only Continue carries on past a template that fails; Stop and Throw both stop at it.
            var generatorErrorAction = errorAction == ErrorAction.Continue ? ErrorAction.Continue : ErrorAction.Stop;
            project.TestGeneratorResults = testGenerator.GenerateTests(project, project.TestTemplates, generatorErrorAction).ToList();
        }

        eventAggregator.PublishMessage(new ProgressMessage(this, "Project was opened.", true, 1, 1));
        logger.Information(project.GetSummary());

        return project;
    }
}
