/*
 * Fetches one template from the online service into a templates directory. The zip is unpacked
 * into a folder named after the code, and then the template's metadata is written as a JSON file
 * beside it. Because the metadata is written last, a failed download or extraction leaves the old
 * Version on disk, and the next update check tries again.
 */
using OBVATO.Cat.Core.Utils.FileSystem;
using System.IO.Compression;
using System.Text.Json;

namespace OBVATO.Cat.Core.Projects.Templates;

public class TemplateDownloader : ITemplateDownloader
{
    /// <summary>
    /// camelCase output matches what ProjectTemplatesManager expects when it reads these files
    /// back.
    /// </summary>
    private static readonly JsonSerializerOptions options = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
    private Serilog.ILogger logger;
    private IProjectTemplatesClient projectTemplatesClient;

    public TemplateDownloader(Serilog.ILogger logger, IProjectTemplatesClient projectTemplatesClient)
    {
        this.logger = logger;
        this.projectTemplatesClient = projectTemplatesClient;
    }

    public void DownloadOnlineTemplate(string templateCode, string templatesDirectory)
    {
        logger.Debug("Donwloading project template " + templateCode + " from CAT online.");

        DownloadZipFile(templateCode, templatesDirectory);

        DownloadJsonFile(templateCode, templatesDirectory);
    }

    private void DownloadZipFile(string templateCode, string templatesDirectory)
    {
        using MemoryStream sourceZip = new MemoryStream(projectTemplatesClient.GetProjectTemplate(templateCode));
        string templateZipFolder = Path.Combine(templatesDirectory, templateCode);
        if (!Directory.Exists(templateZipFolder))
        {
            Directory.CreateDirectory(templateZipFolder);
        }
        else
        {
            // An existing folder is emptied first so files dropped from the new version do not
            // linger.
            DirectoryUtils.ClearDirectoryContent(templateZipFolder);
        }
        ZipFile.ExtractToDirectory(sourceZip, templateZipFolder, true);
    }

    private void DownloadJsonFile(string templateCode, string templatesDirectory)
    {
        // The metadata comes from a second request for the full list. First throws if the code is
        // no longer listed.
        string templateJson = JsonSerializer.Serialize(projectTemplatesClient.GetProjectTemplates()
            .First(t => t.TemplateCode == templateCode), options);
        File.WriteAllText(Path.Combine(templatesDirectory, $"{templateCode}.json"), templateJson, System.Text.Encoding.UTF8);
    }
}
