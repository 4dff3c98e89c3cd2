using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace OBVATO.Cat.Core.Auth;

/// <summary>
/// Reads, reserves and gives back the checks this machine is entitled to, by calling the portal's checks calls.
/// </summary>
public sealed class PortalChecksClient : IPortalChecksClient
{
    private readonly HttpClient _http;
    private readonly PortalAuthContext _authContext;
    private readonly IDefaultsProvider _defaults;
    private readonly TimeProvider _timeProvider;
    private readonly IPatTokenProvider _patTokenProvider;

    /// <summary>
    /// Also used to read answers, so field names match case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web); // camelCase names, as the portal expects

    /// <summary>
    /// If the portal has not answered within this, the checks are treated as unavailable. There is no retry.
    /// </summary>
    internal static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// A client that sends its requests through <paramref name="http"/>.
    /// </summary>
    public PortalChecksClient(HttpClient http, PortalAuthContext authContext, IDefaultsProvider defaults, TimeProvider timeProvider,
                              IPatTokenProvider patTokenProvider)
    {
        _http = http;
        _authContext = authContext;
        _defaults = defaults;
        _timeProvider = timeProvider;
        _patTokenProvider = patTokenProvider;
    }

    /// <summary>
    /// The client the requests are sent with.
    /// </summary>
    internal HttpClient Http => _http;

    /// <inheritdoc />
    public Task<PortalChecksAnswer> ReadAsync(int utcOffsetMinutes, CancellationToken cancellationToken = default)
        => CallAsync(async token =>
        {
            // The offset tells the portal which day the buyer is in
            var query = "api/checks?utcOffsetMinutes=" + utcOffsetMinutes.ToString(CultureInfo.InvariantCulture);

            using var response = await _http.GetAsync(query, token);
            var read = await ReadBodyAsync<ChecksReadResponse>(response, token);

            // Read and take share one shape of answer, checked by Usable so a missing field fails
            // the same way for both.
            return Usable(read?.Used, read?.Limit, read?.Day, read?.ResetsAt);
        }, cancellationToken);

    /// <inheritdoc />
    public Task<PortalChecksTakeAnswer> TakeAsync(int checks, int utcOffsetMinutes, CancellationToken cancellationToken = default)
        => CallAsync(async token =>
        {
            using var response = await _http.PostAsJsonAsync("api/checks/take", new ChecksTakeRequest(checks, utcOffsetMinutes), Json, token);
            var read = await ReadBodyAsync<ChecksTakeResponse>(response, token);

            // A take without Granted is refused rather than read as zero, since zero means no
            // checks left and would be shown as such.
            return new PortalChecksTakeAnswer(
                read?.Granted ?? throw new PortalChecksUnavailableException("CAT Portal answered a take without the number of checks granted."),
                Usable(read?.Used, read?.Limit, read?.Day, read?.ResetsAt));
        }, cancellationToken);

    /// <inheritdoc />
    public Task GiveBackAsync(int checks, DateOnly day, CancellationToken cancellationToken = default)
        => CallAsync(async token =>
        {
            using var response = await _http.PostAsJsonAsync("api/checks/give-back", new ChecksGiveBackRequest(checks, day), Json, token);
            // A give-back has no body worth reading; only the status matters.
            ThrowUnlessOk(response);

            // The value is thrown away; it lets the give-back go through the same generic
            // CallAsync as the others.
            return true;
        }, cancellationToken);

    // The timeout and the caller's cancellation together, so cancelling the run still stops waiting and is not reported as a dead portal
    private async Task<T> CallAsync<T>(Func<CancellationToken, Task<T>> call, CancellationToken cancellationToken)
    {
        // The timeout runs on the injected TimeProvider, so tests can move time on without waiting
        // five seconds.
        using var timeout = new CancellationTokenSource(CallTimeout, _timeProvider);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);

        try
        {
            return await call(linked.Token);
        }

        // Only a timeout of our own becomes "the portal is unreachable"; a cancellation by the caller still reaches the caller as cancelled
        catch (OperationCanceledException exception) when (timeout.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            throw new PortalChecksUnavailableException(
                $"CAT Portal did not answer within {CallTimeout.TotalSeconds:0} seconds.", exception);
        }
        catch (HttpRequestException exception)
        {
            // A failed connection and a timeout reach the caller as the same exception, so both
            // read as an unavailable portal.
            throw new PortalChecksUnavailableException("CAT Portal could not be reached.", exception);
        }
    }

    // Checks the status, then reads the body; a body that cannot be read counts as an unavailable portal
    private async Task<T?> ReadBodyAsync<T>(HttpResponseMessage response, CancellationToken token) where T : class
    {
        // The status is checked before the body, so a 401 becomes a sign-in error even when its
        // body is not JSON.
        ThrowUnlessOk(response);

        try
        {
            // A body of JSON null gives null here; Usable then refuses it as a missing field.
            return await response.Content.ReadFromJsonAsync<T>(Json, token);
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            throw new PortalChecksUnavailableException("CAT Portal returned a checks answer that cannot be read.", exception);
        }
    }

    // A 401 is about the sign-in; any other status than 200 means the checks are unavailable
    private void ThrowUnlessOk(HttpResponseMessage response)
    {
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            // A JWT sign-in is told its session ended; any other method is told its token was
            // rejected, with a message that depends on where the token came from.
            if (_authContext.AuthMethod == AuthMethod.EmailAndPassword)
            {
                throw new SessionSignedOutException("Your session has expired. Please sign in again.");
            }

            throw new NotAuthenticatedException(PortalAuthMessages.TokenRejected(_patTokenProvider.Resolve(), _defaults.PatsUrl));
        }

        // Any other success code, 204 included, is treated as unavailable too, since only 200
        // carries the expected answer.
        if (response.StatusCode != HttpStatusCode.OK)
        {
            throw new PortalChecksUnavailableException($"CAT Portal answered a checks call with {(int)response.StatusCode}.");
        }
    }

    // The used count, the day and the reset time must all be there; the limit may be absent
    private static PortalChecksAnswer Usable(int? used, int? limit, DateOnly? day, DateTimeOffset? resetsAt)
        => used is not { } answeredUsed || day is not { } answeredDay || resetsAt is not { } answeredResetsAt
            ? throw new PortalChecksUnavailableException("CAT Portal returned a checks answer with a field missing.")
            : new PortalChecksAnswer(answeredUsed, limit, answeredDay, answeredResetsAt);
}
