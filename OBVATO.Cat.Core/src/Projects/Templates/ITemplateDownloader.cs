/*
 * Downloads an online template into a templates directory.
 */
namespace OBVATO.Cat.Core.Projects.Templates;

public interface ITemplateDownloader
{
    void DownloadOnlineTemplate(string templateCode, string templatesDirectory);
}
