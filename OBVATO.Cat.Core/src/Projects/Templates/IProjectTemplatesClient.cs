/*
 * Fetches the list of project templates, and one template as raw bytes.
 */
namespace OBVATO.Cat.Core.Projects.Templates;

public interface IProjectTemplatesClient
{
    IEnumerable<ProjectTemplate> GetProjectTemplates();
    byte[] GetProjectTemplate(string templateCode);
}
