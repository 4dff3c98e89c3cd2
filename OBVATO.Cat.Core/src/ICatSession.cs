using OBVATO.Cat.Core.Instance.InvocationContextChecking;
using OBVATO.Cat.Core.Instance.LicenseKeys;
using OBVATO.Cat.Core.Telemetry.Events;
using OBVATO.Cat.Core.Telemetry;
using OBVATO.Cat.Core.Executors;
using OBVATO.Cat.Core.Providers;
using OBVATO.Cat.Core.Projects;
using OBVATO.Cat.Core.Projects.Loaders;
using OBVATO.Cat.Core.Projects.Templates;
using OBVATO.Cat.Core.Commands;
using OBVATO.Cat.Core.Utils.FilePathResolver;
using OBVATO.Cat.Core.Instance.Limitations;
using OBVATO.Cat.Core.Auth;
using OBVATO.Cat.Core.Executors.Initializers;

namespace OBVATO.Cat.Core;

/// <summary>
/// Whether OpenProject stops at the first error or carries on past it.
/// </summary>
public enum ErrorAction
{
    Stop,
    Continue,
    Throw
}

// ICatSession is a central façade of the CAT Engine
public interface ICatSession : ITelemetrySessionInfo
{
    /// <summary>
    /// Gets or sets the active project context.
    /// This property serves as the top-level container for all project-related data, including project files,
    /// data sources, and tests.
    /// </summary>
    Project Project { get; set; }

    /// <summary>
    /// Resolves the file paths the session works with.
    /// </summary>
    IPathResolver PathResolver { get; }

    InvocationContext InvocationContext { get; }

    /// <summary>
    /// Builds tests from the template with this id.
    /// </summary>
    TestGeneratorResultItem GenerateTests(Guid testTemplateID);

    /// <summary>
    /// Online also asks for the templates that are not on this machine.
    /// </summary>
    IEnumerable<ProjectTemplate> GetProjectTemplates(bool online = false);

    /// <summary>
    /// Per-outcome counts and the failing tests from the most recent <c>ExecuteTests</c> on this session.
    /// </summary>
    TestExecutionSummary? LatestRunSummary { get; set; }

    // Per-session directory and default project.cdb.
    SessionDuckDb? SessionDuckDb { get; }

    /// <summary>
    /// The license key on this machine, once it has been read.
    /// </summary>
    ResolvedLicenseKey? ResolvedLicenseKey { get; set; }

    /// <summary>
    /// Describes this CAT instance.
    /// </summary>
    CatInstanceInfoDTO GetCatInstance();

    Project NewEmptyProject();

    void CloseProject();

    /// <summary>
    /// Replaces <see cref="ICatSession.Project"/> with the project loaded from <paramref name="projectFilePath"/>. Returns the loaded project for convenience.
    /// </summary>
    Project OpenProject(string? projectFilePath = null, bool loadDataSources = true, bool loadTests = true, string loggingLevel = "Information",
        string? loggingPath = null, bool ignoreErrors = false, ErrorAction errorAction = ErrorAction.Stop, bool expandTemplates = true);

    /// <summary>
    /// Runs the project's tests and returns the summary.
    /// </summary>
    TestExecutionSummary ExecuteTests(IEnumerable<Guid>? filterTestDefinitionIDs = null, string? filterTestName = null, IEnumerable<string>? includeTags = null,
        IEnumerable<string>? excludeTags = null, bool skipAllOutputs = false);

    /// <summary>
    /// Comma-separated convenience overload for <see cref="ICatSession.ExecuteTests(IEnumerable{Guid}?, string?, IEnumerable{string}?, IEnumerable{string}?, bool)"/>.
    /// </summary>
    TestExecutionSummary ExecuteTests(IEnumerable<Guid>? filterTestDefinitionIDs = null, string? filterTestName = null, string? includeTags = null,
        string? excludeTags = null, bool skipAllOutputs = false);

    /// <summary>
    /// Runs <paramref name="command"/> against the named <see cref="DataSourceDefinition"/>.
    /// </summary>
    CommandResult InvokeCommand(string command, string dataSourceName);

    DataSourceTestResult TestDataSource(string dataSourceName);

    DataSourceTestResult TestDataSource(DataSourceDefinition dataSource);

    /// <summary>
    /// Tests every data source in the open project.
    /// </summary>
    IReadOnlyList<DataSourceTestResult> TestDataSources();

    SetLicenseKeyResult SetLicenseKey(string licenseKey);

    /// <summary>
    /// Works out again which plan this machine runs on.
    /// </summary>
    /// <remarks>
    /// <paramref name="reloadKey"/> re-reads the license key too.
    /// </remarks>
    void RecomputeEffectivePlan(bool reloadKey = false);

    /// <summary>
    /// Signs in as the buyer's portal account using the personal access token.
    /// </summary>
    void SignInUsingPatToken();

    /// <summary>
    /// Asks the portal to email the buyer a code to sign in with, creating the account when this email has none.
    /// </summary>
    EmailCodeRequestResult RequestEmailCode(string email, string userName);

    /// <summary>
    /// Checks the code the buyer was sent and, when it is the one, stores the sign-in it gets back.
    /// </summary>
    EmailCodeSignInResult SignInWithEmailCode(string email, string code);

    /// <summary>
    /// Whether anyone is signed in and as whom.
    /// </summary>
    SignInStatus GetSignInStatus();

    /// <summary>
    /// Removes the stored sign-in on this computer.
    /// </summary>
    StoredSignOutResult SignOutStoredSignIn();

    /// <summary>
    /// Whether there is a sign-in that can unlock <paramref name="tool"/>.
    /// </summary>
    bool SignInCanUnlock(CatTool tool);
    /// <summary>
    /// Signs the buyer in with their email and password.
    /// </summary>
    Task SignInUsingEmailAndPassword(string email, string password, CancellationToken cancellationToken);

    Task<SignUpResult> SignUpAsync(string userName, string email, string password, string passwordRepeat, bool acceptTermsOfUse, bool acceptPrivacyPolicy,
        CancellationToken cancellationToken);

    Task<ConfirmSignUpResult> ConfirmSignUpAsync(string email, string code, CancellationToken cancellationToken);

    Task<ResendSignUpCodeResult> ResendSignUpCodeAsync(string email, CancellationToken cancellationToken);

    /// <summary>
    /// Resumes the sign-in made by email and password.
    /// </summary>
    /// <returns>Whether the buyer is now signed in on this machine.</returns>
    Task<bool> TryResumeJwtSessionAsync(CancellationToken cancellationToken);

    void SignOut();

    /// <summary>
    /// Asks the portal for a handoff code for the buyer's JWT sign-in and returns it in the website address that uses it.
    /// </summary>
    /// <returns>The handoff address, or null when it could not be had.</returns>
    Task<string?> TryCreateHandoffUrlAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Reads the buyer's checks for today.
    /// </summary>
    ChecksStatus ReadChecks();

    /// <summary>
    /// Returns the unused part of a grant; unused is the count not spent.
    /// </summary>
    void GiveBackChecks( ChecksGrant grant, int unused);

    void SaveProject(string projectFilePath);

    void ReloadProject();

    /// <summary>
    /// Creates a project from a template and returns where it was written.
    /// </summary>
    string NewProject(string? templateCode = null, string? projectName = null, string? targetDirecoty = null, bool commented = true,
        bool overwrite = false, bool online = false, bool wrapInDirectory = false);

    /// <summary>
    /// Sends <paramref name="telemetryEvent"/> now rather than the next time the session is flushed.
    /// </summary>
    void SaveTelemetry(TelemetryEvent telemetryEvent);

    /// <summary>
    /// Sends <paramref name="telemetryEvent"/> to every logger, without recording it in the session's own history.
    /// </summary>
    void SaveTelemetryEvent(TelemetryEvent telemetryEvent);

    /// <summary>
    /// Sends the session's recorded events to every logger.
    /// </summary>
    void FlushTelemetry();

    /// <summary>
    /// Reports the <paramref name="gate"/> that refused this run.
    /// </summary>
    void SaveGateRefusal(StartupGate gate);
}

/// <summary>
/// Gives the Engine and the hosts built on it the one session a run reads and writes through.
/// </summary>
public interface ICurrentSessionAccessor
{
    /// <summary>
    /// Null until a session is set.
    /// </summary>
    ICatSession? Current { get; set; }
}
