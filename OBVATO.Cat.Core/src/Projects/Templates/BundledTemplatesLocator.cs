/*
 * Finds the folder of project templates shipped with the application by probing two places in
 * turn: the app's base directory, then the folder of the assembly that holds this class. A place
 * counts only when it exists and has an Assets/ProjectTemplates subfolder. The first match returns
 * that subfolder's full path, and an empty string means neither place had one.
 */
using Serilog;

namespace OBVATO.Cat.Core.Projects.Templates;

public class BundledTemplatesLocator
{
    private readonly ILogger logger;

    public BundledTemplatesLocator(ILogger logger)
    {
        this.logger = logger;
    }
    
    public string GetBundledTemplatesDirectory()
    {
        logger.Debug("Locating project templates bundled with CAT.");

        (bool found, string path) = TryPath(AppContext.BaseDirectory);
        if (found)
        {
            return path;
        }
        (found, path) = TryPath(GetType().Assembly.Location);
        if (found)
        {
            return path;
        }
        
        logger.Warning("Did not find any project templates bundled with CAT.");
        return "";
    }

    /// <summary>
    /// A file path, such as an assembly location, is reduced to its folder first. A blank input,
    /// such as an empty assembly location, is rejected before any disk access.
    /// </summary>
    private (bool found, string path) TryPath(string path)
    {
        logger.Verbose("Checking if this path contains project templates: " + path);

        if (string.IsNullOrWhiteSpace(path))
        {
            return (false, string.Empty);
        }

        if (IsFile(path))
        {
            path = Path.GetDirectoryName(path) ?? "";
        }

        if (!Directory.Exists(path))
        {
            return (false, string.Empty);
        }
        if (!HasTemplates(path))
        {
            return (false, string.Empty);
        }
        return (true, FullPathToTemplates(path));
    }

    private string FullPathToTemplates(string baseDirectory)
    {
        return Path.Combine(baseDirectory, "Assets", "ProjectTemplates");
    }

    private bool HasTemplates(string directory)
    {
        return Directory.Exists(FullPathToTemplates(directory));
    }

    private bool IsFile(string path)
    {
        return !File.GetAttributes(path).HasFlag(FileAttributes.Directory);
    }
}
