/*
 * Creates a project from a template and returns the project file path and the template code. By
 * default it uses the template "default" and the name "TestMyData.cat.yaml".
 */
namespace OBVATO.Cat.Core.Projects.Templates;

public interface IProjectInitializer
{
    (string projectFilePath, string templateCode) InitializeProject(string templateCode = "default", string projectName = "TestMyData.cat.yaml",
        string? targetDirectory = null, bool commented = true, bool overwrite = false, bool online = false, bool wrapInDirectory = false);
}
