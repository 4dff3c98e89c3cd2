using OBVATO.Cat.Core;
using OBVATO.Cat.Core.Auth;
using OBVATO.Cat.Core.Instance;
using OBVATO.Cat.Core.Instance.LicenseKeys;
using OBVATO.Cat.Core.Instance.Limitations;
using OBVATO.Cat.Core.Instance.InvocationContextChecking;
using OBVATO.Cat.Core.Telemetry.Events;
using Serilog;
using LicenseKeyStatus = OBVATO.Cat.Core.Instance.LicenseKeys.LicenseKeyStatus;

namespace OBVATO.Cat.Clients.CatCli;

/// <summary>
/// Startup checks shared by the catcli commands: resolves the license key into the effective plan, signs in
/// with <c>CAT_PORTAL_TOKEN</c> where no key covers the run, and runs the limitation checks of
/// <see cref="ICatSession"/>.
/// </summary>
public static class CliStartup
{
    internal const string OfflineNoCache = "Can't reach the CAT portal and no usable cached authorisation was found. Connect to the portal once to continue.";

    /// <summary>
    /// Resolves the per-instance license key into the effective plan, runs the tool-gate, expired and
    /// interactive-usage checks, and maps the first failing check to the exit code catcli already uses for it.
    /// </summary>
    public static int ResolvePlanAndGate(
        CatCoreHost host, ICatSession session, bool quiet) =>
        ResolvePlanAndGate(host.InstanceManager, session, host.Logger, Program.CatCliVersion, host.InvocationContext, quiet);

    /// <summary>
    /// The same pipeline with its dependencies passed in rather than taken from a built host.
    /// </summary>
    internal static int ResolvePlanAndGate(
        ICatInstanceManager instanceManager, ICatSession session, ILogger logger, string toolVersion,
        InvocationContext invocationContext, bool quiet)
    {
        // The key is resolved before the plan is recomputed, so EffectivePlan reflects this
        // instance's key.
        session.ResolvedLicenseKey = instanceManager.ResolvedLicenseKey;
        session.RecomputeEffectivePlan(reloadKey: false);

        // A license key variable that is set but not valid ends the run before any sign-in is tried.
        if (session.ResolvedLicenseKey.Source == LicenseKeySource.EnvironmentVariable &&
            session.ResolvedLicenseKey.Status != LicenseKeyStatus.Valid)
        {
            var variableMessage = LicenseKeyMessages.VariableNotUsable(session.ResolvedLicenseKey);
            logger.Error("{Message}", variableMessage);
            Console.Error.WriteLine(variableMessage);
            session.SaveGateRefusal(StartupGate.LicenseKeyVariableNotUsable);
            session.FlushTelemetry();
            return 8;
        }

        // A valid key on a plan that covers the run skips the sign-in; every other run signs in first.
        if (!IsLicenseKeyPlan(session.ResolvedLicenseKey))
        {
            var signInRefusal = TrySignIn(session, logger, quiet);
            if (signInRefusal is not null)
                return signInRefusal.Value;
        }

        // The limitation context is built after the sign-in, so EffectivePlan already includes the
        // plan from the signed-in account.
        var limitationContext = new LimitationContext(
            CatTool.CatCli,
            ParseToolVersion(toolVersion),
            session.EffectivePlan);

        var toolCheck = session.CurrentLimitations.CheckToolIsAllowed(limitationContext);
        if (!toolCheck.CheckPassed)
        {
            logger.Warning("Tool gate failed: {Message}", toolCheck.Message);
            Console.Error.WriteLine(toolCheck.Message);
            session.SaveGateRefusal(StartupGate.ToolNotAllowed);
            session.FlushTelemetry();
            return 3;
        }

        // The checks run in a fixed order: tool gate (3), expired (5), interactive use (6). Only
        // the first failure is reported.
        var expiredCheck = session.CurrentLimitations.CheckIsExpired(limitationContext);
        if (!expiredCheck.CheckPassed)
        {
            logger.Error("{ExpiryMessage}", expiredCheck.Message);
            Console.Error.WriteLine(expiredCheck.Message);
            session.SaveGateRefusal(StartupGate.ToolVersionExpired);
            session.FlushTelemetry();
            return 5;
        }

        var expiringCheck = session.CurrentLimitations.CheckIsExpiring(limitationContext);
        // A passed check here means the plan is about to expire, so its message is logged as a
        // warning and the run is not stopped.
        if (expiringCheck.CheckPassed)
            logger.Warning("{ExpiryMessage}", expiringCheck.Message);

        var interactiveCheck = session.CurrentLimitations.CheckInteractiveUsage(limitationContext, invocationContext);
        if (!interactiveCheck.CheckPassed)
        {
            logger.Error("{Message}", interactiveCheck.Message);
            Console.Error.WriteLine(interactiveCheck.Message);
            session.SaveGateRefusal(StartupGate.InteractiveOnly);
            session.FlushTelemetry();
            return 6;
        }

        return SysExitCode.Success;
    }

    private static bool IsLicenseKeyPlan(ResolvedLicenseKey key) =>
        key.Status == LicenseKeyStatus.Valid && key.Plan is Plan.Business or Plan.Enterprise;

    /// <summary>
    /// Signs in with <c>CAT_PORTAL_TOKEN</c>. A failure is reported with the core's own message and mapped to
    /// an exit code; a success reports an unrecognised plan and, unless quiet, a cached reply.
    ///
    /// Null means sign-in succeeded and gating continues; a value is the exit code to return.
    /// </summary>
    private static int? TrySignIn(ICatSession session, ILogger logger, bool quiet)
    {
        try
        {
            session.SignInUsingPatToken();
        }
        catch (PlanInsufficientException ex)
        {
            logger.Warning(ex, "Sign-in rejected: the plan does not allow this command-line operation.");
            Console.Error.WriteLine(ex.Message);
            session.SaveGateRefusal(StartupGate.PlanInsufficient);
            session.FlushTelemetry();
            return 3;
        }
        catch (NotAuthenticatedException ex)
        {
            logger.Warning(ex, "Sign-in failed: nobody is signed in, or the token was rejected.");
            Console.Error.WriteLine(ex.Message);
            session.SaveGateRefusal(StartupGate.NotAuthenticated);
            session.FlushTelemetry();
            return 2;
        }

        // Offline with no usable cached authorisation, nobody is signed in.
        if (session.SignedInUser is null)
        {
            logger.Warning("Offline and no usable cached authorisation was found.");
            Console.Error.WriteLine(OfflineNoCache);
            return 4;
        }

        var unrecognizedPlanCode = session.SignedInUser.UnrecognizedPlanCode;
        if (unrecognizedPlanCode is not null)
        {
            var message = PlanMessages.UnrecognizedPlan(unrecognizedPlanCode);
            logger.Warning("{Message}", message);
            Console.Error.WriteLine(message);
        }

        // With quiet set, only the offline notice is suppressed; the unrecognised-plan warning
        // above is always printed.
        if (session.SignedInUser.FromCache && !quiet)
            Console.Error.WriteLine(WorkingOffline(session.SignedInUser.ExpiresAt));

        return null;
    }

    /// <summary>
    /// The working-offline finding, built once so <c>catcli signin --status</c> says what a command would say.
    /// </summary>
    internal static string WorkingOffline(DateTimeOffset? expiresAt) =>
        "Working offline; authorised until " + (expiresAt?.ToString("u") ?? "unknown") + ". Reconnect before then.";

    private static Version ParseToolVersion(string toolVersion)
    {
        // Drops any pre-release or build suffix before parsing; a value that still does not parse becomes 0.0.0.
        if (!Version.TryParse(toolVersion.Split('-', '+')[0], out var parsedVersion))
            parsedVersion = new Version(0, 0, 0);

        return parsedVersion;
    }
}
