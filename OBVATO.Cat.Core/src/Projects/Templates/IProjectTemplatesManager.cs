
/*
 * Finds a template's directory and lists the offline and online templates. It can also update a
 * template from the online source when needed.
 */
namespace OBVATO.Cat.Core.Projects.Templates;

public interface IProjectTemplatesManager
{
    string GetProjectTemplateDirectory(string templateCode);
    IEnumerable<ProjectTemplate> GetOfflineTemplates();
    IEnumerable<ProjectTemplate> GetOnlineTemplates();
    void UpdateTemplateFromOnlineIfNeeded(string templateCode);
}
