/*
 * Turns a user-given project path into the full path of one *.cat.yaml project file, its directory
 * and its base name. The path may be empty, a file or a directory, and relative or absolute.
 * GetProjectPathInfo sorts the input by what exists on disk and swaps an empty input for the
 * current working directory. For a directory it calls FindSingleFileFromDirectory, which requires
 * exactly one *.cat.yaml file there. Any failure is logged as fatal and rethrown, and
 * ProjectPathInfo carries the result back.
 */
using Serilog;

namespace OBVATO.Cat.Core.Projects;

public class ProjectPathInfo
{
    public required string ProvidedPath { get; set; }
    public required string ResolvedDirectory { get; set; } = "";
    public required string ResolvedPath { get; set; } = "";
    public required string FileNameWithoutExtension { get; set; } = "";
    public required ProvidedProjectPathType ProvidedProjectPathType { get; set; }
}

public class ProjectPathResolver : IProjectPathResolver
{
    private readonly ILogger _logger;

    public ProjectPathResolver(ILogger logger)
    {
        _logger = logger;
    }

    public ProjectPathInfo GetProjectPathInfo(string providedPath)
    {    
        try
        {
            var isEmptyPath = string.IsNullOrWhiteSpace(providedPath);
            // Only a fully qualified path counts as absolute: "C:\p\a.cat.yaml" is, but
            // "p\a.cat.yaml" is not, and File.Exists and Directory.Exists resolve such relative
            // paths against the current directory.
            var isAbsolutePath = providedPath is not null && Path.IsPathFullyQualified(providedPath);
            var isExistingFile = File.Exists(providedPath);
            var isExistingDirectory = Directory.Exists(providedPath); 

            var isDirectory = Directory.Exists(providedPath);
            var isFilePath = File.Exists(providedPath);

            // The checks run in order: empty first, then file before directory, then a throw. For
            // example, a folder "proj" under the current directory gives RelativeDirectory, and a
            // path that exists as neither file nor folder throws here.
            ProvidedProjectPathType? projectPathType = isEmptyPath
                ? ProvidedProjectPathType.Empty
                : isExistingFile && isAbsolutePath
                    ? ProvidedProjectPathType.AbsoluteFile
                    : isExistingFile && !isAbsolutePath
                        ? ProvidedProjectPathType.RelativeFile
                        : isExistingDirectory && isAbsolutePath
                            ? ProvidedProjectPathType.AbsoluteDirectory
                            : isExistingDirectory && !isAbsolutePath
                                ? ProvidedProjectPathType.RelativeDirectory
                                : throw new Exception(
                                    $"The provided path to project file does not exist: {providedPath}. Please check the path.");

            _logger.Debug("Provided project path type: {projectPathType}", projectPathType);

            var pathType = projectPathType ?? throw new Exception("Unknown path type.");
            var resolvedPath = providedPath;
        
            if (pathType == ProvidedProjectPathType.Empty)
            {
                // An empty input means "look in the working directory", so it is marked as a
                // directory and goes through the single-file search below.
                resolvedPath = Environment.CurrentDirectory;
                isDirectory = true;
            }
        
            if (!(isFilePath || isDirectory))
            {
                throw new Exception($"You provided wrong project file path: {providedPath}");
            }

            if (isDirectory)
            {
                resolvedPath = FindSingleFileFromDirectory(resolvedPath);
            }

            // A relative file path is made full against the current directory, so ResolvedPath and
            // ResolvedDirectory are always absolute.
            var projectFilePath = Path.GetFullPath(resolvedPath);
        
            var projectDirectory = new FileInfo(projectFilePath).DirectoryName ?? throw new Exception();
            // Mapping ".cat.yaml" to ".yaml" makes the extension strip remove both parts:
            // "orders.cat.yaml" becomes "orders.yaml", then "orders".
            var projectFileNameNoExt =
                Path.GetFileNameWithoutExtension(projectFilePath.Replace(".cat.yaml", ".yaml"));

            return new ProjectPathInfo()
            {
                FileNameWithoutExtension = projectFileNameNoExt,
                ProvidedPath = providedPath,
                ProvidedProjectPathType = pathType,
                ResolvedDirectory = projectDirectory,
                ResolvedPath = projectFilePath
            };
        }
        catch (Exception exc)
        {
            // The bare throw rethrows with the original stack trace after the fatal log entry.
            _logger.Fatal(exc, "Problem with the provided project path: {providedProjectPath}", providedPath);
            throw;
        }
    }

    private static string FindSingleFileFromDirectory(string directory)
    {
        // Only the directory's top level is searched, not its subfolders.
        var files = Directory.GetFiles(directory, "*.cat.yaml");
        var fileNames = string.Join(", ", files.Select(f => Path.GetFileName(f)));
        int filesFound = files?.Length ?? 0;
        
        if (filesFound == 0 || files == null)
        {
            throw new Exception(
                $"The current directory does not contain any *.cat.yaml file. Current directory is: {directory}");
        }
        
        // More than one match fails rather than picking one, and the message lists the file names
        // so the user can pass one of them explicitly.
        if (filesFound > 1)
        {
            throw new Exception(
                $"You provided a directory that contains {filesFound} *.cat.yaml files: {fileNames}. Provide full path to the file you want. Current directory is: {directory}");
        }

        return files.First();
    }
}
