/*
 * Keeps the user's config directory of project templates in step with two sources: templates
 * bundled beside the program and templates on the online service. Construction finds both
 * directories, creates the config one if missing, and copies in any bundled template that is
 * absent there or has a higher Version. Only the config directory is offered as offline templates,
 * so every project is created from a copy stored there. Template lists are not cached: each access
 * rescans the JSON metadata files on disk.
 */
using OBVATO.Cat.Core.Exceptions;
using OBVATO.Cat.Core.Utils.FileSystem;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace OBVATO.Cat.Core.Projects.Templates;

public class ProjectTemplatesManager : IProjectTemplatesManager
{
    private readonly IProjectTemplatesClient projectTemplatesClient;
    private readonly BundledTemplatesLocator bundledTemplatesLocator;
    private readonly Serilog.ILogger logger;
    private readonly ITemplateDownloader templateDownloader;
    private readonly IDefaultsProvider defaultsProvider;

    /// <summary>
    /// Recomputed on every read, so each use scans the directory again.
    /// </summary>
    private List<ProjectTemplate> BundledTemplates =>
        GetProjectTemplatesFromDirectory(DirectoryWithTemplatesPackedWithCat, logger).ToList();

    private List<ProjectTemplate> ConfigTemplates =>
        GetProjectTemplatesFromDirectory(DirectoryWithTemplatesInConfig, logger).ToList();

    /// <summary>
    /// Joins the config directory and the code without checking that the folder exists.
    /// </summary>
    public string GetProjectTemplateDirectory(string templateCode)
    {
        return Path.Combine(DirectoryWithTemplatesInConfig, templateCode);
    }

    /// <summary>
    /// Bundled templates reach callers only after they have been copied into the config directory.
    /// </summary>
    public List<ProjectTemplate> OfflineTemplates => ConfigTemplates;


    public string DirectoryWithTemplatesPackedWithCat { get; private set; } = "";
    public string DirectoryWithTemplatesInConfig { get; private set; } = "";

    public ProjectTemplatesManager(ITemplateDownloader templateDownloader, IDefaultsProvider defaultsProvider, 
        IProjectTemplatesClient projectTemplatesClient, BundledTemplatesLocator bundledTemplatesLocator, Serilog.ILogger logger)
    {
        this.templateDownloader = templateDownloader;
        this.defaultsProvider = defaultsProvider;
        this.projectTemplatesClient = projectTemplatesClient;
        this.bundledTemplatesLocator = bundledTemplatesLocator;
        this.logger = logger;

        try
        {
            logger.Debug("Initializing the project templates manager.");
            FindTemplatesDirectories();

            // An empty bundled directory path skips the upgrade, so the config templates are used
            // as they are.
            if (!string.IsNullOrEmpty(DirectoryWithTemplatesPackedWithCat))
            {
                UpgradeConfigProjectTemplates();
            }
        }
        catch (Exception ex)
        {
            throw CatException.Safe("Failed to initialize CAT project template manager.", ex);
        }
    }

    private void FindTemplatesDirectories()
    {
        logger.Debug("Determining directories with CAT project templates.");

        //Templates that are packed with CAT 
        DirectoryWithTemplatesPackedWithCat = bundledTemplatesLocator.GetBundledTemplatesDirectory();

        //Templates in the user's directory 
        string catConfigDirectory = defaultsProvider.CatConfigDirectory;
        // Each config template has a <code>.json metadata file here and a <code> folder holding
        // its files.
        DirectoryWithTemplatesInConfig = Path.Combine(catConfigDirectory, "Templates", "Projects");

        if (!Directory.Exists(DirectoryWithTemplatesInConfig))
        {
            Directory.CreateDirectory(DirectoryWithTemplatesInConfig);
        }

        logger.Debug("Templates 'packed' with CAT: " + DirectoryWithTemplatesPackedWithCat);
        logger.Debug("Templates in local config directory: " + DirectoryWithTemplatesInConfig);

    }

    private void UpgradeConfigProjectTemplates()
    {
        foreach (var bundledTemplate in BundledTemplates)
        {
            //Check whether the config template exists and whether it is up-to-date
            var configTemplate = ConfigTemplates.FirstOrDefault(t => t.TemplateCode == bundledTemplate.TemplateCode);

            // Only a strictly higher bundled Version triggers a replacement. Bundled 3 over config
            // 2 is copied, while config 3 or 4 is kept, so a newer online download is not
            // overwritten with an older bundled copy.
            if (configTemplate == null || configTemplate.Version < bundledTemplate.Version)
            {
                logger.Debug("Adding / replacing project template " + bundledTemplate.TemplateCode + " in the configuration directory.");

                //Replace template json 
                File.Copy(Path.Combine(DirectoryWithTemplatesPackedWithCat, bundledTemplate.TemplateCode + ".json"),
                    Path.Combine(DirectoryWithTemplatesInConfig, bundledTemplate.TemplateCode + ".json"),
                    true);

                //Replace the template files 
                string configTemplateDirectory = Path.Combine(DirectoryWithTemplatesInConfig, bundledTemplate.TemplateCode);

                // Extraction without overwrite fails on existing files, so the old folder content
                // is removed first.
                if (Directory.Exists(configTemplateDirectory))
                {
                    DirectoryUtils.ClearDirectoryContent(configTemplateDirectory);
                }

                ZipFile.ExtractToDirectory(Path.Combine(DirectoryWithTemplatesPackedWithCat, bundledTemplate.TemplateCode + ".zip"),
                    configTemplateDirectory);
            }
        }
    }
    private static List<ProjectTemplate> GetProjectTemplatesFromDirectory(string directoryPath, Serilog.ILogger logger)
    {
        logger?.Debug("Searching for project templates in this directory: " + directoryPath);

        List<ProjectTemplate> projectTemplates = new List<ProjectTemplate>();
        // Only top-level JSON files count; the subfolders hold template content.
        var jsonFiles = Directory.GetFiles(directoryPath, "*.json", SearchOption.TopDirectoryOnly);
        // JSON property names must be camelCase, e.g. "templateCode", because case-insensitive
        // matching is not enabled.
        JsonSerializerOptions deserializationOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        foreach (string jsonFilePath in jsonFiles)
        {
            // The file named "project-templates" is not read as a single template's metadata.
            if (Path.GetFileNameWithoutExtension(jsonFilePath) == "project-templates")
            {
                continue;
            }

            // A file whose JSON is the literal null stops the whole scan with an exception rather
            // than being skipped.
            ProjectTemplate template = JsonSerializer.Deserialize<ProjectTemplate>(File.ReadAllText(jsonFilePath, System.Text.Encoding.UTF8), deserializationOptions) ??
                                       throw CatException.Safe("The project template metadata file is not a valid JSON.");
            projectTemplates.Add(template);
        }

        return projectTemplates;
    }

    public IEnumerable<ProjectTemplate> GetOfflineTemplates()
    {
        return OfflineTemplates;
    }

    public IEnumerable<ProjectTemplate> GetOnlineTemplates()
    {
        return projectTemplatesClient.GetProjectTemplates();
    }

    public void UpdateTemplateFromOnlineIfNeeded(string templateCode)
    {
        // Codes match exactly here, case included, unlike the lookup in ProjectInitializer. An
        // unknown online code throws.
        var onlineTemplate = GetOnlineTemplates().FirstOrDefault(t => t.TemplateCode == templateCode) ?? throw new CatException("There is no online project template with this code: '" + templateCode + "'.", "Unknown online project template code.");
        var offlineTemplate = GetOfflineTemplates().FirstOrDefault(t => t.TemplateCode == templateCode);

        // Downloads only when there is no offline copy or the online Version is higher, the same
        // rule as the bundled upgrade.
        if (offlineTemplate == null || offlineTemplate.Version < onlineTemplate.Version)
        {
            //Download the new version of the template, save it to the directory with templates in the config directory and unzip 
            templateDownloader.DownloadOnlineTemplate(templateCode, DirectoryWithTemplatesInConfig);
        }
    }
}
