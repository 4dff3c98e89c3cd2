/*
 * Base for file outputs. It resolves a user-supplied path, or falls back to a default under
 * TestResults, and fills in {timestamp}. It then creates the parent directory and returns the
 * path; subclasses write to it, for example with the UTF-8 encoding without a byte order mark.
 */
using Serilog;
using OBVATO.Cat.Core.Utils.FilePathResolver;

namespace OBVATO.Cat.Core.Outputs;

public abstract class FileOutput : Output
{
    protected readonly IPathResolver pathResolver;
    protected static readonly System.Text.Encoding Utf8WithoutByteOrderMark = new System.Text.UTF8Encoding(false);

    public FileOutput(IPathResolver pathResolver, ILogger logger) : base(logger)
    {
        this.pathResolver = pathResolver;
    }

    protected string DefaultPath => "TestResults/cat-test-results-{timestamp}" + DefaultExtension;
    public abstract string DefaultExtension { get; }

    private static void CreateDirectory(string resolvedPath)
    {
        if (resolvedPath == null)
        {
            throw new Exception("The path is not resolved.");
        }
        FileSystemInfo? directoryInfo = Directory.GetParent(resolvedPath);
        if (directoryInfo == null)
        {
            // A path with no parent, such as a root, needs no directory, so nothing is created.
            return;
        }
        if (!Directory.Exists(directoryInfo.FullName))
        {
            Directory.CreateDirectory(directoryInfo.FullName);
        }
    }

    protected string ResolvePathAndCreateDirectory(string? path)
    {
        string pathToResolve = path ?? DefaultPath;

        if (pathToResolve.Contains("{timestamp}"))
        {
            // The round-trip "o" format has ':' replaced by '-' to make it usable in file names,
            // and everything from a '+' onward, such as a positive UTC offset, is cut off.
            pathToResolve = pathToResolve.Replace("{timestamp}", DateTime.Now.ToString("o").Replace(':', '-').Replace(' ', '-').Split('+')[0]);
        }

        string resolvedPath = pathResolver.Resolve(pathToResolve);

        CreateDirectory(resolvedPath);

        return resolvedPath;
    }
}
