/*
 * Implements the signin command in three forms: asking CAT Portal to mail a one-time code,
 * redeeming that code, and reporting the current sign-in. Invoke picks the form from the flags
 * through FormOf, builds a host and session, resolves the local license key, calls one session
 * operation, and passes its result to RenderRequest, RenderConfirm or RenderStatus. Each of these
 * maps an outcome to output lines and an exit code. Exit codes follow the startup gate in
 * CliStartup: 2 for not authenticated, 3 for refused, 4 for unreachable or offline, and 8 for an
 * unusable key variable.
 */
using OBVATO.Cat.Clients.CatCli;
using OBVATO.Cat.Clients.CatCli.Options;
using OBVATO.Cat.Core;
using OBVATO.Cat.Core.Auth;
using OBVATO.Cat.Core.Instance;
using OBVATO.Cat.Core.Instance.LicenseKeys;
using OBVATO.Cat.Core.Telemetry;
using Spectre.Console;

namespace catcli.Commands;

/// <summary>
/// <c>catcli signin</c>. Three forms, chosen by the flags given:
/// <list type="bullet">
/// <item><c>--email EMAIL</c> sends a one-time code to that address;</item>
/// <item><c>--email EMAIL --code CODE</c> redeems it for a sign-in;</item>
/// <item><c>--status</c> reports the current sign-in.</item>
/// </list>
/// While a <c>CAT_PORTAL_TOKEN</c> variable is set, CAT signs in with it and the first two forms do nothing.
/// </summary>
public class SignInCommand
{
    private readonly SignInOptions _options;

    public SignInCommand(SignInOptions options) { _options = options; }

    /// <summary>The forms, decided by the flags given. Null is usage.</summary>
    internal enum Form
    {
        /// <summary>
        /// The order has no meaning here; FormOf decides the form from the flags alone.
        /// </summary>
        RequestCode,
        ConfirmCode,
        Status
    }

    /// <summary>
    /// Printed with exit code 1 whenever FormOf returns null, before any host or session is
    /// created.
    /// </summary>
    internal const string Usage =
        "Use: catcli signin --email <email> [--userName <name>] | catcli signin --email <email> --code <code> | catcli signin --status";

    /// <summary>
    /// Shared by the rate-limited outcomes of both the request form and the confirm form, always
    /// with exit code 14. It is also the fallback text for TooManyCodes when the portal sends no
    /// message.
    /// </summary>
    internal const string RateLimited = "Too many sign-in requests from this computer or network. Wait a few minutes and try again.";
    internal const string Unreachable = "Can't reach CAT Portal. Check the connection and try again.";
    internal const string VariableSet =
        "CAT_PORTAL_TOKEN is set, and CAT signs in with it. catcli signin does nothing while it is set.\n" +
        "To sign in with a code from your email, remove the variable first.\n" +
        "To see who the variable signs in: catcli signin --status";
    /// <summary>
    /// Used only when an Invalid outcome arrives with no validation messages of its own.
    /// </summary>
    internal const string InvalidWithoutMessages = "CAT Portal did not accept the request.";

    internal int Invoke()
    {
        var form = FormOf(_options);
        // A bad flag combination returns here, so no host is built and no telemetry is flushed.
        if (form == null) { Console.Error.WriteLine(Usage); return 1; }

        CatCoreHost? host = null;
        ICatSession? session = null;
        try
        {
            host = new CatCoreHost(CatTool.CatCli, Program.CatCliVersion, _options.LoggingLevel ?? "none");
            session = host.CreateSession();
            // The key is copied onto the session before anything runs, so the later
            // KeyVariableNotUsable renderings can quote it.
            session.ResolvedLicenseKey = host.InstanceManager.ResolvedLicenseKey;
            // The plan is computed from the local key alone, so a command that only checks status
            // needs no portal round trip here.
            session.RecomputeEffectivePlan(reloadKey: false);

            // Exactly one portal-facing call runs, picked by the form. An outcome a renderer does
            // not know throws, and the catch below turns that into exit code 1.
            var rendering = form.Value switch
            {
                Form.RequestCode => RenderRequest(session.RequestEmailCode(_options.Email, _options.UserName), _options.Email, new DefaultsProvider(), session.ResolvedLicenseKey),
                Form.ConfirmCode => RenderConfirm(session.SignInWithEmailCode(_options.Email, _options.Code), _options.Email, session.ResolvedLicenseKey),
                _ => RenderStatus(session.GetSignInStatus())
            };
            rendering.Write();
            return rendering.ExitCode;
        }
        catch (Exception ex) { AnsiConsole.WriteException(ex, ExceptionFormats.ShortenEverything); return 1; }
        finally { session?.FlushTelemetry(); (session as IDisposable)?.Dispose(); host?.Dispose(); }
    }

    /// <summary>Which form the flags select, or null when they describe none.</summary>
    internal static Form? FormOf(SignInOptions o)
    {
        // --status must stand alone. For example, "--status --email a@b" returns null, so the
        // usage text is printed.
        if (o.Status)
            return o.Email == null && o.Code == null && o.UserName == null ? Form.Status : null;

        // A code or a user name given without an email selects no form.
        if (o.Email == null)
            return null;

        if (o.Code == null)
            return Form.RequestCode;

        // A user name belongs only to the request form, so email, code and user name together
        // select nothing.
        return o.UserName == null ? Form.ConfirmCode : null;
    }

    /// <summary>
    /// The message for a machine whose license key makes a sign-in unnecessary; it names the key's plan.
    /// </summary>
    private static string KeySet(Plan? plan) =>
        $"A valid {plan} license key is set on this machine. CAT needs no sign-in, and catcli signin does nothing.";

    /// <summary>
    /// Each validation message becomes its own line, flagged true like the other failure lines, and
    /// the command exits with 1. Both a null list and an empty list fall back to the generic
    /// message.
    /// </summary>
    private static CommandRendering Invalid(IReadOnlyList<string>? messages) =>
        messages is { Count: > 0 }
            ? new CommandRendering(messages.Select(m => new OutputLine(m, true)).ToArray(), 1)
            : CommandRendering.Error(InvalidWithoutMessages, 1);

    /// <summary>
    /// The message for a license key variable that is set but cannot be used, as the startup gate gives it.
    /// </summary>
    private static CommandRendering KeyVariableNotUsable(ResolvedLicenseKey? key) =>
        CommandRendering.Error(LicenseKeyMessages.VariableNotUsable(key!), 8);

    /// <summary>
    /// In the Sent case, an optional server message sits between the fixed lines. A blank message
    /// becomes a null entry, which the Where filter removes before the array is built.
    /// </summary>
    internal static CommandRendering RenderRequest(EmailCodeRequestResult result, string email, IDefaultsProvider defaults, ResolvedLicenseKey? key) =>
        result.Outcome switch
        {
            EmailCodeRequestOutcome.Sent => new CommandRendering(new[]
            {
                new OutputLine($"A sign-in code was sent to {email}.", false),
                string.IsNullOrWhiteSpace(result.Message) ? null : new OutputLine(result.Message, false),
                new OutputLine($"By using the code you accept the terms of use ({defaults.TermsOfUseUrl}) and the privacy policy ({defaults.PrivacyPolicyUrl}).", false),
                new OutputLine($"To finish: catcli signin --email {email} --code <the code from the mail>", false)
            }.Where(l => l != null).Cast<OutputLine>().ToArray(), SysExitCode.Success),

            EmailCodeRequestOutcome.RateLimited => CommandRendering.Error(RateLimited, 14),

            EmailCodeRequestOutcome.TooManyCodes => CommandRendering.Error(string.IsNullOrWhiteSpace(result.Message) ? RateLimited : result.Message, 14),

            EmailCodeRequestOutcome.Invalid => Invalid(result.ValidationMessages),

            EmailCodeRequestOutcome.Unreachable => CommandRendering.Error(Unreachable, 4),

            EmailCodeRequestOutcome.LicenseKeySet => CommandRendering.Error(KeySet(result.Plan), 1),

            EmailCodeRequestOutcome.VariableSet => CommandRendering.Error(VariableSet, 1),

            EmailCodeRequestOutcome.LicenseKeyVariableNotUsable => KeyVariableNotUsable(key),

            _ => throw new ArgumentOutOfRangeException(nameof(result), result.Outcome, null)
        };

    /// <summary>
    /// A rejected code gives exit code 13 and a hint to request a new one. Key and variable
    /// outcomes reuse the same messages as the request form.
    /// </summary>
    internal static CommandRendering RenderConfirm(EmailCodeSignInResult result, string typedEmail, ResolvedLicenseKey? key)
    {
        switch (result.Outcome)
        {
            case EmailCodeSignInOutcome.LicenseKeyVariableNotUsable:
                return KeyVariableNotUsable(key);

            case EmailCodeSignInOutcome.LicenseKeySet:
                return CommandRendering.Error(KeySet(result.Plan), 1);

            case EmailCodeSignInOutcome.VariableSet:
                return CommandRendering.Error(VariableSet, 1);

            case EmailCodeSignInOutcome.InvalidCode:
                return new CommandRendering(new[]
                {
                    new OutputLine($"The sign-in code for {typedEmail} was not accepted - it is wrong, expired or already used.", true),
                    new OutputLine("Check the 6-digit code in the email from CAT Portal and try again.", true),
                    new OutputLine($"If it keeps failing, ask for a new code: catcli signin --email {typedEmail}", true)
                }, 13);

            case EmailCodeSignInOutcome.RateLimited:
                return CommandRendering.Error(RateLimited, 14);

            case EmailCodeSignInOutcome.Invalid:
                return Invalid(result.ValidationMessages);

            case EmailCodeSignInOutcome.Unreachable:
                return CommandRendering.Error(Unreachable, 4);

            case EmailCodeSignInOutcome.Confirmed:
            {
                var lines = new List<OutputLine>();
                // A Confirmed result can still lack a plan. The output then points to --status
                // instead of printing an empty plan.
                if (result.Plan is null)
                {
                    lines.Add(new OutputLine($"Signed in as {result.Email}.", false));
                    lines.Add(new OutputLine("The plan could not be read; run catcli signin --status.", false));
                }
                else
                    lines.Add(new OutputLine($"Signed in as {result.Email}. Plan: {result.Plan}.", false));

                if (result.AccountCreated)
                {
                    lines.Add(new OutputLine("A new CAT Portal account was created for this email.", false));
                    lines.Add(new OutputLine("A second email explains how to set a password for CAT Portal and CAT Studio. CAT CLI does not need one.", false));
                }
                // If ExpiresOn is null, the interpolation prints nothing after "until". DaysLeft
                // is printed as given.
                lines.Add(new OutputLine($"The sign-in is valid for {result.DaysLeft} days, until {result.ExpiresOn?.UtcDateTime:yyyy-MM-dd}.", false));
                return new CommandRendering(lines, SysExitCode.Success);
            }

            default:
                throw new ArgumentOutOfRangeException(nameof(result), result.Outcome, null);
        }
    }

    /// <summary>
    /// Rejected, Unreadable and NotSignedIn share exit code 2, and Refused uses 3. A missing
    /// message prints an empty line. The Offline text matches CliStartup.OfflineNoCache, and its
    /// exit code is 4, as in the startup gate.
    /// </summary>
    internal static CommandRendering RenderStatus(SignInStatus status) => status.Kind switch
    {
        SignInStatusKind.LicenseKeyVariableNotUsable =>
            KeyVariableNotUsable(status.StoredKeyNotValid),

        SignInStatusKind.LicenseKey =>
            new CommandRendering(new[] { new OutputLine($"A valid {status.Plan} license key is set. CAT needs no sign-in.", false) }, SysExitCode.Success),

        SignInStatusKind.Rejected or SignInStatusKind.Unreadable or SignInStatusKind.NotSignedIn =>
            CommandRendering.Error(status.Message ?? "", 2),

        SignInStatusKind.Refused =>
            CommandRendering.Error(status.Message ?? "", 3),

        SignInStatusKind.Offline =>
            CommandRendering.Error(
                "Can't reach the CAT portal and no usable cached authorisation was found. " +
                "Connect to the portal once to continue.",
                4),

        SignInStatusKind.SignedIn => SignedInRendering(status),

        _ => throw new ArgumentOutOfRangeException(nameof(status), status.Kind, null)
    };

    private static CommandRendering SignedInRendering(SignInStatus status)
    {
        // Any token source other than TokenFile is described as the CAT_PORTAL_TOKEN variable.
        // Only the token file has a day count and an expiry date to show.
        var lines = new List<OutputLine>
        {
            new($"Signed in as {status.Email}. Plan: {status.Plan}.", false),
            new(status.Source != PortalTokenSource.TokenFile
                ? "Signed in with: the CAT_PORTAL_TOKEN environment variable."
                : $"Signed in with: a code from your email, valid for {status.DaysLeft} more days, until {status.ExpiresOn?.UtcDateTime:yyyy-MM-dd}.", false)
        };

        // A stored license key that is not valid is reported as an extra line, and the status
        // still exits with success.
        var stale = status.StoredKeyNotValid;
        if (stale != null)
            lines.Add(new OutputLine(PortalAuthMessages.SignedInKeyNotValid(stale), false));

        if (status.UnrecognizedPlan is { } code)
            lines.Add(new OutputLine(PlanMessages.UnrecognizedPlan(code), true));

        // CliStartup.WorkingOffline supplies the text, so status matches what a command prints at
        // startup. Unlike startup, the line is shown here regardless of any quiet setting.
        if (status.FromCache)
            lines.Add(new OutputLine(CliStartup.WorkingOffline(status.CacheExpiresAt), true));

        return new CommandRendering(lines, SysExitCode.Success);
    }
}
