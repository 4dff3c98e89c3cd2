using OBVATO.Cat.Core.Exceptions;

namespace OBVATO.Cat.Core;

/// <summary>
/// The per-user folders CAT writes to. Resolves the platform layout, creates the folder, and
/// never falls back to the working directory when that is not possible.
/// </summary>
public static class PlatformFolders
{
    /// <summary>
    /// Where human-chosen configuration lives. Windows uses <c>%APPDATA%\CAT</c>; macOS and Linux
    /// get the XDG config folder, which is where those operating systems put application configuration.
    /// </summary>
    public static string ConfigDirectory()
    {
        return ConfigDirectory(System.Environment.GetEnvironmentVariable,
            System.OperatingSystem.IsWindows());
    }

    /// <summary>
    /// Where the process log goes. Windows uses <c>CAT\Logs</c> under Documents; macOS and Linux
    /// follow the XDG state convention instead.
    /// </summary>
    public static string LogDirectory()
    {
        return LogDirectory(System.Environment.GetEnvironmentVariable, System.OperatingSystem.IsWindows());
    }

    /// <summary>
    /// The environment reader, platform flag and profile lookup are passed in so each operating
    /// system's layout can be exercised from any host.
    /// </summary>
    internal static string ConfigDirectory(
        Func<string, string?> getEnvironmentVariable,
        bool isWindows,
        Func<string>? getUserProfile = null)
    {
        // An XDG_CONFIG_HOME that is blank or whitespace counts as unset, giving HOME/.config,
        // e.g. /home/u/.config/CAT.
        var directory = isWindows
            ? SpecialFolder(Environment.SpecialFolder.ApplicationData, "AppData")
            : FirstNonEmpty(getEnvironmentVariable("XDG_CONFIG_HOME"),
                () => Path.Combine(Home(getEnvironmentVariable, getUserProfile), ".config"));

        return EnsureDirectory(Path.Combine(directory, "CAT"), isWindows);
    }

    internal static string LogDirectory(
        Func<string, string?> getEnvironmentVariable,
        bool isWindows,
        Func<string>? getUserProfile = null)
    {
        // With no XDG_STATE_HOME the log folder becomes HOME/.local/state/CAT/Logs.
        var directory = isWindows
            ? SpecialFolder(Environment.SpecialFolder.MyDocuments, "Documents")
            : FirstNonEmpty(getEnvironmentVariable("XDG_STATE_HOME"),
                () => Path.Combine(Home(getEnvironmentVariable, getUserProfile), ".local", "state"));

        return EnsureDirectory(Path.Combine(directory, "CAT", "Logs"), isWindows);
    }

    private static string SpecialFolder(Environment.SpecialFolder folder, string folderName)
    {
        // The Create option asks Windows to create the special folder if it is missing; an empty
        // result still means there is no location.
        var directory = Environment.GetFolderPath(folder, Environment.SpecialFolderOption.Create);
        if (string.IsNullOrWhiteSpace(directory))
            throw new CatException(
                $"CAT cannot find your {folderName} folder: Windows did not report a location for it.",
                "CAT cannot find one of the user's Windows special folders.");

        return directory;
    }

    /// <summary>
    /// The fallback is a delegate so HOME is only looked up, and can only throw, when the variable
    /// is empty.
    /// </summary>
    private static string FirstNonEmpty(string? value, Func<string> fallback)
    {
        return !string.IsNullOrWhiteSpace(value) ? value : fallback();
    }

    /// <summary>
    /// The account's home folder, the way a shell resolves ~. POSIX only: <c>HOME</c> is consulted
    /// first; the user profile folder is a fallback for processes that were started without one.
    /// </summary>
    private static string Home(Func<string, string?> getEnvironmentVariable, Func<string>? getUserProfile)
    {
        var home = getEnvironmentVariable("HOME");
        if (string.IsNullOrWhiteSpace(home))
        {
            // DoNotVerify returns the profile path even if the folder does not exist yet.
            home = getUserProfile is null
                ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile,
                    Environment.SpecialFolderOption.DoNotVerify)
                : getUserProfile();
        }
        if (string.IsNullOrWhiteSpace(home))
            throw new CatException(
                "CAT cannot find your home folder: HOME is not set and the account has no home directory. " +
                "Set HOME (or XDG_CONFIG_HOME) and retry.",
                "CAT cannot find the user's home folder.");

        return home;
    }

    private static string EnsureDirectory(string path, bool isWindows)
    {
        //An environment that resolves the folder to a relative path must not make CAT write relative
        //to the working directory.
        if (!Path.IsPathRooted(path))
            throw new CatException(
                $"CAT resolved its folder to a relative path ({path}) and will not use it.",
                "CAT resolved a relative per-user folder path.");

        try
        {
            // CreateDirectory succeeds when the folder already exists, so this is safe to call on
            // every lookup.
            Directory.CreateDirectory(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only POSIX layouts depend on environment variables the user can fix, so the hint is
            // added there alone.
            var hint = isWindows ? "" : " Check HOME, XDG_CONFIG_HOME and XDG_STATE_HOME.";
            throw new CatException(
                $"CAT cannot create its folder {path}: {exception.Message}{hint}",
                "CAT cannot create its per-user folder.", exception);
        }

        return path;
    }
}
