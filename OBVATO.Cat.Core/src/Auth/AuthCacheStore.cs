using System.Text;

namespace OBVATO.Cat.Core.Auth;

/// <summary>
/// Keeps the portal's last whole answer about the buyer in a dot-file in CAT Engine's configuration
/// directory, for use while the portal cannot be reached.
/// </summary>
/// <remarks>
/// The file is not trusted: its plan assertion is verified again when read, so editing it raises nothing.
/// </remarks>
public sealed class AuthCacheStore(IDefaultsProvider defaultsProvider) : IAuthCacheStore
{
    private const string FileName = ".catportalauthcache";

    /// <summary>
    /// Where the answer is kept.
    /// </summary>
    private string FilePath => Path.Combine(defaultsProvider.CatConfigDirectory, FileName);

    /// <inheritdoc />
    public void Write(string blob)
    {
        ArgumentNullException.ThrowIfNull(blob);

        string path = FilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // Written beside and moved over, so a reader never sees half an answer.
        string temporary = path + ".tmp";
        var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
        {
            // Readable by the owner only, as the token file.
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }

        using (var stream = new FileStream(temporary, options))
        using (var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)))
        {
            writer.Write(blob);
        }

        File.Move(temporary, path, overwrite: true);
    }

    /// <inheritdoc />
    public string? Read()
    {
        string path = FilePath;

        try
        {
            // A missing or unreadable file is the same as no answer kept: the caller works online or not at all.
            return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <inheritdoc />
    public void Clear()
    {
        string path = FilePath;

        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }
}
