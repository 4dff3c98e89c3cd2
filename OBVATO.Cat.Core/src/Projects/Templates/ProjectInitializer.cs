/*
 * Creates a new project from a named template. It first resolves defaults, then optionally makes a
 * subdirectory named after the project and optionally refreshes the template from the online
 * service, and finally hands the file work to the content initializer. It returns the path of the
 * created project file and the template code as stored in the template metadata.
 */
using OBVATO.Cat.Core.Exceptions;
using System.Text.RegularExpressions;

namespace OBVATO.Cat.Core.Projects.Templates;

public class ProjectInitializer : IProjectInitializer
{
    private IProjectTemplatesManager projectTemplatesManager;
    private IProjectContentInitializer projectContentInitializer;

    public ProjectInitializer(IProjectTemplatesManager projectTemplatesManager, IProjectContentInitializer projectContentInitializer)
    {
        this.projectTemplatesManager = projectTemplatesManager;
        this.projectContentInitializer = projectContentInitializer;
    }

    public (string projectFilePath, string templateCode) InitializeProject(string templateCode = "default", 
        string projectName="TestMyData.cat.yaml", string targetDirectory=null, 
        bool commented=true, bool overwrite=false, 
        bool online=false, bool wrapInDirectory=false)
    {
        // Defaults are reapplied here because callers may pass null explicitly, which bypasses the
        // parameter defaults.
        templateCode ??= "default";
        projectName ??= "TestMyData.cat.yaml";
        targetDirectory ??= Environment.CurrentDirectory;
        // Removes every ".cat.yaml" regardless of case, e.g. "Sales.CAT.yaml" gives "Sales". The
        // result is used only for the wrapping directory name.
        string projectNameWithoutExtension = Regex.Replace(projectName, Regex.Escape(".cat.yaml"), "", RegexOptions.IgnoreCase);

        // The base directory must already exist; only the wrapping subdirectory is created on
        // demand.
        if (!Directory.Exists(targetDirectory))
        {
            throw new CatException(
                "The directory where you are trying to create a new CAT project does not exist: " + targetDirectory + ".",
                "The directory for initialization of project does not exist.");
        }

        if (wrapInDirectory)
        {
            targetDirectory = Path.Combine(targetDirectory, projectNameWithoutExtension);
            if (!Directory.Exists(targetDirectory))
            {
                Directory.CreateDirectory(targetDirectory);
            }
        }

        // The online refresh runs before the offline lookup, so a template just downloaded into
        // the config directory is found below.
        if (online)
        {
            projectTemplatesManager.UpdateTemplateFromOnlineIfNeeded(templateCode);
        }

        // Matching ignores case and surrounding spaces. The caller gets back the matched
        // template's own TemplateCode.
        var template = projectTemplatesManager.GetOfflineTemplates().FirstOrDefault(t => t.TemplateCode.ToLower().Trim() == templateCode.ToLower().Trim()) ??
                       throw new CatException("Cannot create project from template " + templateCode + ", the template does not exist. \n" +
                                              "Try to check online templates.");

        string templateDirectory = projectTemplatesManager.GetProjectTemplateDirectory(templateCode);
        projectContentInitializer.InitializeProject(templateDirectory, targetDirectory, projectName, commented, overwrite);

        var projectFilePath = Path.Combine(targetDirectory, projectName);
        // Repeats the suffix rule the content initializer applies when renaming, so the returned
        // path names the file actually created.
        if (!projectFilePath.ToLower().EndsWith(".cat.yaml"))
        {
            projectFilePath += ".cat.yaml";
        }

        return (projectFilePath, template.TemplateCode);
    }
}
