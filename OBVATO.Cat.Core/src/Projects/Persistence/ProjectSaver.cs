using System.Text;
using Serilog;

namespace OBVATO.Cat.Core.Projects.Persistence
{
    /// <summary>
    /// Writes the project file and, through <see cref="IListsSaver"/>, the editable YAML lists it
    /// names, so that opening the saved file gives the same project.
    /// </summary>
    public class ProjectSaver : IProjectSaver
    {
        private readonly IProjectFileToYamlSerializer projectFileToYamlSerializer;
        private readonly IListsSaver listsSaver;
        private readonly ILogger logger;

        public ProjectSaver(IProjectFileToYamlSerializer projectFileToYamlSerializer, IListsSaver listsSaver, ILogger logger)
        {
            this.projectFileToYamlSerializer = projectFileToYamlSerializer;
            this.listsSaver = listsSaver;
            this.logger = logger;
        }

        public async Task SaveProjectAsync(Project project)
        {
            string projectFilePath = project.ProjectPathInfo?.ResolvedPath
                ?? throw new InvalidOperationException("The project has no file path to save to.");

            string yaml = projectFileToYamlSerializer.GetProjectFileYaml(project);
            await File.WriteAllTextAsync(projectFilePath, yaml, Encoding.UTF8);
            logger.Information("Saved the project file {projectFilePath}.", projectFilePath);

            await listsSaver.SaveListsToDiskAsync(project, project.ProjectPathInfo.ResolvedDirectory);
        }
    }
}
