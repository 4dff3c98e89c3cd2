using System.Net.Http.Json;
using System.Text.Json.Nodes;
using OBVATO.Cat.Core;

namespace OBVATO.Cat.Tests.Support;

/// <summary>
/// What the core tests share: the portal stand-in that .ci/services starts (CAT_PORTAL_URL, the
/// codes file CAT_PORTAL_CODES), a configuration folder of each test's own, and a host built as a
/// client builds it, signed in with a personal access token of a fresh portal account.
/// </summary>
public static class Cat
{
    /// <summary>
    /// A variable that .ci/services exports.
    /// </summary>
    public static string Variable(string name) => Environment.GetEnvironmentVariable(name)
        ?? throw new InvalidOperationException($"{name} is not set: source .ci/services first (see README).");

    public static string PortalUrl => Variable("CAT_PORTAL_URL");

    private static string CodesFile => Variable("CAT_PORTAL_CODES");

    /// <summary>
    /// A new, empty configuration folder, so each test has its own token file, caches and checks.
    /// </summary>
    public static string NewConfigFolder()
    {
        string folder = Directory.CreateTempSubdirectory("cat-config-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        Environment.SetEnvironmentVariable("XDG_STATE_HOME", folder);
        Environment.SetEnvironmentVariable("CAT_LICENSE_KEY", null);
        return folder;
    }

    public static string NewEmail() => $"user-{Guid.NewGuid():N}@example.test";

    /// <summary>
    /// The code the stand-in last "emailed" to that address.
    /// </summary>
    public static string LastCode(string email) =>
        File.ReadLines(CodesFile).Select(l => l.Split(' ')).Last(p => p[0] == email)[1];

    /// <summary>
    /// Creates a portal account by email code and returns its personal access token.
    /// </summary>
    public static string NewPortalToken(string? email = null)
    {
        email ??= NewEmail();
        using var http = new HttpClient { BaseAddress = new Uri(PortalUrl) };
        http.PostAsJsonAsync("/api/auth/email-code/request", new { email, userName = "tester" }).Result.EnsureSuccessStatusCode();
        var answer = http.PostAsJsonAsync("/api/auth/email-code/confirm", new { email, code = LastCode(email) }).Result
            .Content.ReadFromJsonAsync<JsonObject>().Result!;
        return (string)answer["token"]!;
    }

    /// <summary>
    /// A host as catcli builds it, in a fresh configuration folder, with CAT_PORTAL_TOKEN set to a
    /// new account's token.
    /// </summary>
    public static CatCoreHost NewHost(string? token = null)
    {
        NewConfigFolder();
        Environment.SetEnvironmentVariable("CAT_PORTAL_TOKEN", token ?? NewPortalToken());
        return new CatCoreHost(CatTool.CatCli, "1.0.0", "none");
    }

    /// <summary>
    /// A session of a new host, signed in with the host's token: runs begin behind the sign-in.
    /// </summary>
    public static ICatSession SignedInSession(out CatCoreHost host, string? token = null)
    {
        host = NewHost(token);
        ICatSession session = host.CreateSession();
        session.SignInUsingPatToken();
        return session;
    }

    /// <summary>
    /// Writes a project folder: the project file and any other files, by relative path.
    /// </summary>
    public static string WriteProject(string projectYaml, params (string Path, string Content)[] files)
    {
        string folder = Directory.CreateTempSubdirectory("cat-project-").FullName;
        File.WriteAllText(Path.Combine(folder, "Test.cat.yaml"), projectYaml);
        foreach (var (path, content) in files)
        {
            string full = Path.Combine(folder, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, content);
        }
        return folder;
    }
}
