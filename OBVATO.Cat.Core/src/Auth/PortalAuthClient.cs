/*
 * Sends the portal's sign-in, sign-up, token and account requests over the injected HttpClient,
 * whose relative paths rely on the client's base address, and turns each status and JSON body into
 * a typed result or an exception. Outcomes the buyer causes, such as rate limits, refused fields
 * or a wrong code, come back as result values. A refused sign-in throws NotAuthenticatedException
 * or SessionSignedOutException, and a 403 throws PlanInsufficientException. Other failed statuses
 * and unreadable bodies reach the caller as HttpRequestException through ThrowUnlessOkOrBadRequest
 * and ReadRequiredAsync. A 401 is read against the shared PortalAuthContext at the moment it
 * arrives, so the session's choice of AuthMethod decides which exception it becomes.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using OBVATO.Cat.Core.Instance;
using OBVATO.Cat.Core.Instance.Limitations;

namespace OBVATO.Cat.Core.Auth;

/// <summary>
/// Talks to the portal's authentication calls through the client that <see cref="CatAuthHandler"/> signs.
/// </summary>
/// <remarks>
/// Paths, relative to the portal URL:
/// <list type="bullet">
/// <item><c>POST api/auth/email-code/request</c>, <c>POST api/auth/email-code/confirm</c> - the emailed sign-in code;</item>
/// <item><c>POST api/auth/signup</c>, <c>POST api/auth/confirm-signup</c>, <c>POST api/auth/resend-signup-code</c>,
/// <c>POST api/auth/signin</c>, <c>POST api/auth/signout</c> (and <c>POST api/auth/refresh</c>, sent by the handler) - email and password;</item>
/// <item><c>GET api/auth/me</c> - who the bearer is (<see cref="SignInWithPatAsync"/> and <see cref="GetMeAsync"/>);</item>
/// <item><c>DELETE api/auth/pats/{tokenId}</c> - revoke a personal access token;</item>
/// <item><c>POST api/auth/handoff</c> - a short-lived code for the web application.</item>
/// </list>
/// </remarks>
public sealed class PortalAuthClient : IPortalAuthClient
{
    /// <summary>
    /// Shared by SignInWithPatAsync and GetMeAsync; the first sets its own bearer, the second
    /// leaves the header to the client's handler.
    /// </summary>
    private const string MePath = "api/auth/me";
    /// <summary>
    /// Ends with a slash so the token id is appended directly: id 42 gives "api/auth/pats/42".
    /// </summary>
    private const string PatsPath = "api/auth/pats/";
    private const string HandoffPath = "api/auth/handoff";

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading for bodies that carry no
    /// JsonPropertyName of their own.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    /// <summary>
    /// Only ThrowIfRejected reads it, at call time, so a change of AuthMethod after construction
    /// applies to the next 401.
    /// </summary>
    private readonly PortalAuthContext _authContext;
    private readonly IDefaultsProvider _defaults;
    /// <summary>
    /// Gives the token file's token for the PAT sign-in and for revoking, and supplies what
    /// Resolve() reports in the rejection message.
    /// </summary>
    private readonly IPatTokenProvider _patTokenProvider;

    public PortalAuthClient(HttpClient http, PortalAuthContext authContext, IDefaultsProvider defaults, IPatTokenProvider patTokenProvider)
    {
        _http = http;
        _authContext = authContext;
        _defaults = defaults;
        _patTokenProvider = patTokenProvider;
    }

    /// <inheritdoc />
    public async Task<MeResponse> SignInWithPatAsync(CancellationToken cancellationToken = default)
    {
        // No token anywhere is "nobody signed in", told before the portal is asked.
        string token = _patTokenProvider.GetToken()
                       ?? throw new NotAuthenticatedException(PortalAuthMessages.NotSignedIn(_defaults.PatsUrl));

        using var request = new HttpRequestMessage(HttpMethod.Get, MePath);
        // The bearer is set on this request itself, so the portal is asked about the provider's
        // token whatever AuthMethod currently says.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await _http.SendAsync(request, cancellationToken);

        // The 401 is tested before the 403 check and EnsureSuccessStatusCode; otherwise a rejected
        // token would surface as a plain HttpRequestException instead of a message that points to
        // the PATs page.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new NotAuthenticatedException(PortalAuthMessages.TokenRejected(_patTokenProvider.Resolve(), _defaults.PatsUrl));
        }

        // A 403 has to become PlanInsufficientException here, before EnsureSuccessStatusCode turns
        // it into a generic HttpRequestException.
        ThrowIfPlanRefused(response);
        response.EnsureSuccessStatusCode();
        return await ReadRequiredAsync<MeResponse>(response, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<TokenResponse> SignInAsync(string email, string password, CancellationToken cancellationToken = default)
    {
        using var response = await _http.PostAsJsonAsync("api/auth/signin", new SignInRequest(email, password), Json, cancellationToken);

        // A 400 is treated like a 401, so a request the portal refuses as malformed shows the
        // buyer the same wrong-credentials message.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.BadRequest)
        {
            throw new NotAuthenticatedException("CAT Portal did not accept this email and password.");
        }

        ThrowIfPlanRefused(response);
        response.EnsureSuccessStatusCode();
        return await ReadRequiredAsync<TokenResponse>(response, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<MeResponse> GetMeAsync(CancellationToken cancellationToken = default)
    {
        // No Authorization is set here; the sign-in this asks about is whatever the client's
        // handler attaches.
        using var response = await _http.GetAsync(MePath, cancellationToken);

        // The 401 becomes a session-expired or token-rejected exception depending on AuthMethod,
        // and a 403 becomes a plan refusal.
        ThrowIfRejected(response);
        response.EnsureSuccessStatusCode();
        return await ReadRequiredAsync<MeResponse>(response, cancellationToken);
    }

    /// <inheritdoc />
    public async Task SignOutAsync(string refreshToken, CancellationToken cancellationToken = default)
    {
        // Any failure other than the 401 below throws from EnsureSuccessStatusCode, so a sign-out
        // the portal did not confirm is never reported as done.
        using var response = await _http.PostAsJsonAsync("api/auth/signout", new RefreshRequest(refreshToken), Json, cancellationToken);

        // A refresh token the portal no longer knows is signed out already.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            return;
        }

        response.EnsureSuccessStatusCode();
    }

    /// <inheritdoc />
    public async Task<SignUpResult> SignUpAsync(string userName, string email, string password, string passwordRepeat, bool acceptTermsOfUse,
        bool acceptPrivacyPolicy, CancellationToken cancellationToken = default)
    {
        var body = new SignUpRequest(userName, email, password, passwordRepeat, acceptTermsOfUse, acceptPrivacyPolicy);
        using var response = await _http.PostAsJsonAsync("api/auth/signup", body, Json, cancellationToken);

        // A 429 is returned, not thrown, and carries no field errors; the final true marks this
        // case, and the path below passes false.
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
        {
            return new SignUpResult(false, "Too many sign-up attempts. Wait a while and try again.", [], true);
        }

        // A 400 still carries a readable body with the refused fields, so it is read like a 200.
        ThrowUnlessOkOrBadRequest(response);
        var answer = await ReadRequiredAsync<SignUpResponseBody>(response, cancellationToken);
        // A missing ValidationErrors array counts as empty rather than failing.
        var fieldErrors = (answer.ValidationErrors ?? []).Select(error => new SignUpFieldError(error.FieldName, error.Message)).ToList();

        // Success needs both the flag and no field errors: a body with SignUpSuccessful true and
        // one field error is reported as failed.
        return new SignUpResult(answer.SignUpSuccessful && fieldErrors.Count == 0, answer.Message ?? string.Empty, fieldErrors, false);
    }

    /// <inheritdoc />
    public async Task<ConfirmSignUpResult> ConfirmSignUpAsync(string email, string code, CancellationToken cancellationToken = default)
    {
        using var response = await _http.PostAsJsonAsync("api/auth/confirm-signup", new ConfirmSignUpRequest(email, code), Json, cancellationToken);

        if (response.StatusCode == HttpStatusCode.TooManyRequests)
        {
            return new ConfirmSignUpResult(ConfirmSignUpOutcome.RateLimited, "Too many attempts. Wait a while and try again.");
        }

        ThrowUnlessOkOrBadRequest(response);
        var answer = await ReadRequiredAsync<ConfirmSignUpResponseBody>(response, cancellationToken);
        // A missing message becomes empty, so the result never holds null text.
        string message = answer.Message ?? string.Empty;

        // The taken flags come before the code: a right code for a taken name still confirms nothing.
        var outcome = answer.Success ? ConfirmSignUpOutcome.Confirmed
            : answer.EmailTaken ? ConfirmSignUpOutcome.EmailTaken
            : answer.UserNameTaken ? ConfirmSignUpOutcome.UserNameTaken
            : ConfirmSignUpOutcome.InvalidCode;

        return new ConfirmSignUpResult(outcome, message);
    }

    /// <inheritdoc />
    public async Task<ResendSignUpCodeResult> ResendSignUpCodeAsync(string email, CancellationToken cancellationToken = default)
    {
        using var response = await _http.PostAsJsonAsync("api/auth/resend-signup-code", new ResendSignUpCodeRequest(email), Json, cancellationToken);

        if (response.StatusCode == HttpStatusCode.TooManyRequests)
        {
            return new ResendSignUpCodeResult("Too many codes asked for. Wait a while and try again.", true);
        }

        ThrowUnlessOkOrBadRequest(response);
        var answer = await ReadRequiredAsync<ResendSignUpCodeResponseBody>(response, cancellationToken);
        // Validation messages, one per line, replace the general Message: two errors give two
        // lines and Message is dropped.
        string message = answer.ValidationErrors is { Length: > 0 } errors
            ? string.Join(Environment.NewLine, errors.Select(error => error.Message))
            : answer.Message ?? string.Empty;

        return new ResendSignUpCodeResult(message, false);
    }

    /// <inheritdoc />
    public async Task<EmailCodeRequestResult> RequestEmailCodeAsync(string email, string userName, CancellationToken cancellationToken = default)
    {
        // Declared outside the try so that only the send is guarded; the using block below then
        // owns and disposes the response.
        HttpResponseMessage response;
        try
        {
            response = await _http.PostAsJsonAsync("api/auth/email-code/request", new EmailCodeRequestRequest(email, userName), Json, cancellationToken);
        }
        catch (Exception exception) when (IsUnreachable(exception, cancellationToken))
        {
            // Connection failures and this method's own timeouts become a result here, while a
            // cancellation by the caller still propagates because IsUnreachable is false for it.
            return new EmailCodeRequestResult(EmailCodeRequestOutcome.Unreachable, "CAT Portal could not be reached: " + exception.Message);
        }

        using (response)
        {
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                return new EmailCodeRequestResult(EmailCodeRequestOutcome.RateLimited, "Too many requests. Wait a while and try again.");
            }

            // Unlike the other calls, an unexpected status here is returned rather than thrown,
            // with its number in the text: a 503 gives "...with 503.".
            if (response.StatusCode is not (HttpStatusCode.OK or HttpStatusCode.BadRequest))
            {
                return new EmailCodeRequestResult(EmailCodeRequestOutcome.Unreachable,
                    $"CAT Portal answered the code request with {(int)response.StatusCode}.");
            }

            var answer = await ReadRequiredAsync<EmailCodeRequestResponseBody>(response, cancellationToken);
            var validation = ValidationMessages(answer.ValidationErrors);

            // TooManyCodes is tested first, so it wins even when validation errors came with it.
            if (answer.TooManyCodes)
            {
                return new EmailCodeRequestResult(EmailCodeRequestOutcome.TooManyCodes, answer.Message);
            }

            // A 400 counts as Invalid even without messages, and only a 200 with no validation
            // messages counts as Sent.
            return validation.Count > 0 || response.StatusCode == HttpStatusCode.BadRequest
                ? new EmailCodeRequestResult(EmailCodeRequestOutcome.Invalid, answer.Message, validation)
                : new EmailCodeRequestResult(EmailCodeRequestOutcome.Sent, answer.Message);
        }
    }

    /// <inheritdoc />
    public async Task<EmailCodeConfirmResult> ConfirmEmailCodeAsync(string email, string code, CancellationToken cancellationToken = default)
    {
        using var response = await _http.PostAsJsonAsync("api/auth/email-code/confirm", new EmailCodeConfirmRequest(email, code), Json, cancellationToken);

        if (response.StatusCode == HttpStatusCode.TooManyRequests)
        {
            return new EmailCodeConfirmResult(EmailCodeConfirmOutcome.RateLimited, "Too many attempts. Wait a while and try again.");
        }

        // Any other failure is the portal's, not the buyer's: it reaches the caller as HttpRequestException.
        ThrowUnlessOkOrBadRequest(response);
        var answer = await ReadRequiredAsync<EmailCodeConfirmResponseBody>(response, cancellationToken);
        var validation = ValidationMessages(answer.ValidationErrors);

        // A wrong code is reported before the success checks, together with any validation
        // messages.
        if (answer.InvalidCode)
        {
            return new EmailCodeConfirmResult(EmailCodeConfirmOutcome.InvalidCode, answer.Message, validation);
        }

        // A confirmation counts only with the whole token; anything less is refused as invalid.
        if (!answer.Success
            || validation.Count > 0
            || string.IsNullOrWhiteSpace(answer.Token)
            || answer.PersonalAccessTokenID is not { } tokenId
            || answer.ExpiresOn is not { } expiresOn)
        {
            return new EmailCodeConfirmResult(EmailCodeConfirmOutcome.Invalid,
                answer.Message ?? "CAT Portal did not issue a personal access token.", validation);
        }

        // The email falls back to the address the caller sent, and the user name falls back to
        // empty.
        var issued = new IssuedPortalToken(answer.Token, tokenId, expiresOn, answer.Email ?? email, answer.UserName ?? string.Empty,
            answer.AccountCreated);
        return new EmailCodeConfirmResult(EmailCodeConfirmOutcome.Confirmed, answer.Message, validation, issued);
    }

    /// <inheritdoc />
    public async Task<PortalRevokeOutcome> RevokePatAsync(int tokenId, CancellationToken cancellationToken = default)
    {
        try
        {
            // The token id goes into the path: 7 gives "api/auth/pats/7".
            using var request = new HttpRequestMessage(HttpMethod.Delete, PatsPath + tokenId);
            // The token file's token proves the right to revoke itself, whatever method this process uses.
            if (_patTokenProvider.GetToken() is { } token)
            {
                // Without a token file token, no header is set here.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            // Any status not named below, such as 403 or 500, gives NotRevoked and never throws.
            using var response = await _http.SendAsync(request, cancellationToken);

            // A 401 means the token presented - the one being revoked - is no longer taken: it is gone.
            return response.StatusCode switch
            {
                HttpStatusCode.OK or HttpStatusCode.NoContent => PortalRevokeOutcome.Revoked,
                HttpStatusCode.NotFound or HttpStatusCode.Gone or HttpStatusCode.Unauthorized => PortalRevokeOutcome.AlreadyGone,
                _ => PortalRevokeOutcome.NotRevoked
            };
        }
        catch (Exception exception) when (IsUnreachable(exception, cancellationToken))
        {
            // Only connection failures and the client's own timeouts land here; a cancellation by
            // the caller is rethrown.
            return PortalRevokeOutcome.NotAttempted;
        }
    }

    /// <inheritdoc />
    public async Task<HandoffResponse> CreateHandoffAsync(CancellationToken cancellationToken = default)
    {
        // The call is bounded by its own timeout from the defaults, linked with the caller's token
        // so that either one cancels it; the timeout is not caught and surfaces as an
        // OperationCanceledException.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(_defaults.PortalHandoffTimeoutSeconds));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);

        using var response = await _http.PostAsync(HandoffPath, content: null, linked.Token);

        ThrowIfRejected(response);
        response.EnsureSuccessStatusCode();
        // The same linked token is passed on, so the timeout also covers reading the body.
        return await ReadRequiredAsync<HandoffResponse>(response, linked.Token);
    }

    // A 401 is about the sign-in: an ended email-and-password session, or a rejected personal access token
    private void ThrowIfRejected(HttpResponseMessage response)
    {
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            // Only the email-and-password method reports an ended session; every other method
            // falls through to the token-rejected message.
            if (_authContext.AuthMethod == AuthMethod.EmailAndPassword)
            {
                throw new SessionSignedOutException("Your session has expired. Please sign in again.");
            }

            throw new NotAuthenticatedException(PortalAuthMessages.TokenRejected(_patTokenProvider.Resolve(), _defaults.PatsUrl));
        }

        // A status other than 401 still goes through the 403 check.
        ThrowIfPlanRefused(response);
    }

    // A 403 is the portal refusing the account's plan this use
    private static void ThrowIfPlanRefused(HttpResponseMessage response)
    {
        if (response.StatusCode == HttpStatusCode.Forbidden)
        {
            throw new PlanInsufficientException("The plan of this CAT Portal account does not allow this use of CAT.");
        }
    }

    // 200 and 400 both carry the answer's body; any other status is the portal's failure
    private static void ThrowUnlessOkOrBadRequest(HttpResponseMessage response)
    {
        if (response.StatusCode is not (HttpStatusCode.OK or HttpStatusCode.BadRequest))
        {
            // EnsureSuccessStatusCode throws for every non-2xx status; the explicit throw after it
            // catches other 2xx statuses such as 204, which would otherwise pass.
            response.EnsureSuccessStatusCode();
            throw new HttpRequestException($"CAT Portal answered with {(int)response.StatusCode}.", null, response.StatusCode);
        }
    }

    private static async Task<T> ReadRequiredAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken) where T : class
    {
        try
        {
            // A JSON "null" body deserializes to null and is refused as empty; that exception is
            // not one the filter below catches, so it propagates unchanged.
            return await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken)
                   ?? throw new HttpRequestException("CAT Portal answered with an empty body.");
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            // NotSupportedException covers a content type that cannot be read as JSON; the
            // original exception is kept as the inner one.
            throw new HttpRequestException("CAT Portal answered with a body that cannot be read.", exception);
        }
    }

    /// <summary>
    /// A missing array gives an empty list, so callers can test Count without a null check.
    /// </summary>
    private static IReadOnlyList<string> ValidationMessages(ValidationErrorDto[]? errors)
        => (errors ?? []).Select(error => error.Message).ToList();

    // A failed connection or our own timeout; a cancellation by the caller stays a cancellation
    private static bool IsUnreachable(Exception exception, CancellationToken cancellationToken)
        => exception is HttpRequestException
           || (exception is OperationCanceledException && !cancellationToken.IsCancellationRequested);
}
