using System.Globalization;
using System.Text;
using YamlDotNet.Serialization;

namespace OBVATO.Cat.Core.Auth;

/// <summary>
/// Keeps the buyer's sign-in in a dot-file in CAT Engine's configuration directory.
/// </summary>
public sealed class TokenFileStore(IDefaultsProvider defaultsProvider) : ITokenFileStore
{
    /// <summary>
    /// The leading dot hides the file from a plain listing outside Windows.
    /// </summary>
    private const string FileName = ".catportaltoken";
    /// <summary>
    /// Always written in UTC with a literal Z, for example 2030-01-31T12:00:00Z.
    /// </summary>
    private const string ExpiresOnFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";

    /// <summary>
    /// Where the sign-in is kept.
    /// </summary>
    public string FilePath => Path.Combine(defaultsProvider.CatConfigDirectory, FileName);

    /// <summary>
    /// Whether a sign-in has been stored.
    /// </summary>
    public bool Exists => File.Exists(FilePath);

    /// <summary>
    /// The stored sign-in, or null when there is none.
    /// </summary>
    public StoredPortalToken? Read()
    {
        string path = FilePath;

        // A missing file means nobody signed in, not an error; only a file that is there but
        // unreadable throws.
        if (!File.Exists(path))
        {
            return null;
        }

        TokenFile? file;

        try
        {
            string yaml = File.ReadAllText(path, Encoding.UTF8);
            IDeserializer deserializer = new DeserializerBuilder().IgnoreUnmatchedProperties().Build();
            // An empty or blank file deserialises to nothing, so it is caught by the null check
            // below as unreadable.
            file = string.IsNullOrWhiteSpace(yaml) ? null : deserializer.Deserialize<TokenFile>(yaml);
        }
        catch (Exception exception) when (exception is YamlDotNet.Core.YamlException or IOException or UnauthorizedAccessException)
        {
            throw Unreadable(path);
        }

        // Every field must be present; a file with any one missing is reported as unreadable, so
        // the buyer signs in again.
        if (file is null
            || string.IsNullOrWhiteSpace(file.Token)
            || file.TokenId is not { } tokenId
            || string.IsNullOrWhiteSpace(file.Email)
            || !DateTimeOffset.TryParse(file.ExpiresOn, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var expiresOn))
        {
            throw Unreadable(path);
        }

        return new StoredPortalToken(file.Token, tokenId, expiresOn, file.Email);
    }

    /// <summary>
    /// Stores a sign-in in place of whatever is there.
    /// </summary>
    public void Write(string token, int tokenId, DateTimeOffset expiresOn, string email)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        ArgumentException.ThrowIfNullOrWhiteSpace(email);

        var file = new TokenFile
        {
            Token = token,
            TokenId = tokenId,
            ExpiresOn = expiresOn.ToUniversalTime().ToString(ExpiresOnFormat, CultureInfo.InvariantCulture),
            Email = email
        };

        // Serialised in memory first, so a serialiser failure does not leave a truncated file
        // behind.
        var yaml = new StringBuilder();

        using (var writer = new StringWriter(yaml))
        {
            new Serializer().Serialize(writer, file, typeof(TokenFile));
        }

        string path = FilePath;

        // Readable by the owner only: outside Windows the file is created with mode 0600; on Windows it follows the profile's ACL.
        var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };

        if (!OperatingSystem.IsWindows()) // Avoiding: 'UnixCreateMode' is unsupported on: 'windows'
        {
            // An existing file is removed first, since CreateNew throws when the file is already there
            if (File.Exists(path))
            {
                // Between this delete and the create there is no file, so a failure in between
                // leaves nobody signed in.
                File.Delete(path);
            }

            options.Mode = FileMode.CreateNew;
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }

        using var stream = new FileStream(path, options);
        // Written without a byte-order mark so the YAML begins with its first key.
        using var fileWriter = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

        fileWriter.Write(yaml.ToString());
    }

    /// <summary>
    /// Removes the stored sign-in when there is one.
    /// </summary>
    public void Delete()
    {
        string path = FilePath;

        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    // The exception a buyer is shown when their sign-in cannot be read; the fix is to sign in again
    private static NotAuthenticatedException Unreadable(string path)
        => new(PortalAuthMessages.TokenFileUnreadable(path));

    // The layout of the file, serialised and read back member by member
    private sealed class TokenFile
    {
        public string? Token { get; set; }
        public int? TokenId { get; set; }
        /// <summary>
        /// Kept as text and parsed on read, so a bad date is reported as an unreadable file rather
        /// than a YAML error.
        /// </summary>
        public string? ExpiresOn { get; set; }
        public string? Email { get; set; }
    }
}
