/*
 * Attaches a bearer token to each outgoing portal request and recovers from a 401 by refreshing
 * the token once and resending. Concurrent 401s are serialized through one semaphore, and the
 * token each request was sent with is compared against the store so that only the first waiter
 * calls the refresh endpoint. Later waiters simply retry with the new token.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text.Json;

namespace OBVATO.Cat.Core.Auth;

public sealed class CatAuthHandler : DelegatingHandler
{
    private readonly ITokenStore _tokenStore;
    private readonly IPatTokenProvider _patTokenProvider;
    private readonly PortalAuthContext _authContext;
    private readonly Uri _baseAddress;
    /// <summary>
    /// Allows one refresh at a time; requests that got a 401 meanwhile wait here and then see the
    /// already refreshed token.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Matched as case-insensitive path suffixes; these requests get no Authorization header and
    /// never trigger a refresh.
    /// </summary>
    private static readonly string[] AnonymousEndpoints =
    [
        "/api/auth/email-code/request",
        "/api/auth/email-code/confirm",
        "/api/auth/signin",
        "/api/auth/signup",
        "/api/auth/confirm-signup",
        "/api/auth/resend-signup-code"
    ];

    public CatAuthHandler(
        ITokenStore tokenStore,
        IPatTokenProvider patTokenProvider,
        PortalAuthContext authContext,
        Uri baseAddress)
    {
        _tokenStore = tokenStore;
        _patTokenProvider = patTokenProvider;
        _authContext = authContext;
        _baseAddress = baseAddress;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Kept so TryRefreshAsync can tell whether another request has already replaced this
        // token.
        var tokenAtSend = AttachBearer(request);
        var response = await base.SendAsync(request, cancellationToken);

        // A 401 from signin, refresh, signout or an anonymous call is passed straight back, so
        // refreshing never loops on the auth calls themselves.
        if (response.StatusCode != HttpStatusCode.Unauthorized ||
            IsAuthEndpoint(request) ||
            IsAnonymousEndpoint(request))
        {
            return response;
        }

        // A refresh is attempted only when the context's AuthMethod is the enum's default value;
        // for any other method the 401 is returned as is.
        if (_authContext.AuthMethod != default(AuthMethod))
        {
            return response;
        }

        // A failed refresh wipes the stored tokens, and the caller gets the original 401.
        if (!await TryRefreshAsync(tokenAtSend, cancellationToken))
        {
            _tokenStore.Clear();
            return response;
        }

        // The first 401 is not returned after a successful refresh, so it is released here.
        response.Dispose();

        // The resend is a new message copied from the original rather than the one already sent.
        var retry = await CloneAsync(request, cancellationToken);
        AttachBearer(retry);
        // The retry's response is returned even if it is another 401; no second refresh is tried.
        return await base.SendAsync(retry, cancellationToken);
    }

    /// <summary>
    /// Returns the chosen token, or null for anonymous endpoints; a blank token is returned but
    /// sets no header.
    /// </summary>
    private string? AttachBearer(HttpRequestMessage request)
    {
        if (IsAnonymousEndpoint(request))
        {
            return null;
        }

        var token = _authContext.AuthMethod == AuthMethod.Pat
            ? _patTokenProvider.GetToken()
            : _tokenStore.AccessToken;

        if (!string.IsNullOrWhiteSpace(token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        return token;
    }

    private async Task<bool> TryRefreshAsync(string? tokenAtSend, CancellationToken cancellationToken)
    {
        await _refreshLock.WaitAsync(cancellationToken);
        try
        {
            // Example: two requests sent with token A both get 401; the first refreshes to B, the
            // second then sees B differs from A and returns true to retry without calling refresh
            // again.
            if (!string.Equals(_tokenStore.AccessToken, tokenAtSend, StringComparison.Ordinal))
            {
                return true;
            }

            var refreshToken = _tokenStore.RefreshToken;
            if (string.IsNullOrWhiteSpace(refreshToken))
            {
                return false;
            }

            using var refreshRequest = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseAddress, "api/auth/refresh"))
            {
                Content = JsonContent.Create(new RefreshRequest(refreshToken), options: Json)
            };

            using var refreshResponse = await base.SendAsync(refreshRequest, cancellationToken);
            if (!refreshResponse.IsSuccessStatusCode)
            {
                return false;
            }

            var token = await refreshResponse.Content.ReadFromJsonAsync<TokenResponse>(Json, cancellationToken);
            if (token == null)
            {
                return false;
            }

            _tokenStore.Set(token.AccessToken, token.RefreshToken);

            return true;
        }
        finally
        {
            // Released in finally so a failed or cancelled refresh does not block later requests.
            _refreshLock.Release();
        }
    }

    private static bool IsAuthEndpoint(HttpRequestMessage request)
    {
        var path = request.RequestUri?.AbsolutePath ?? string.Empty;
        return path.EndsWith("/api/auth/signin", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith("/api/auth/refresh", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith("/api/auth/signout", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsAnonymousEndpoint(HttpRequestMessage request)
    {
        var path = request.RequestUri?.AbsolutePath ?? string.Empty;
        return AnonymousEndpoints.Any(endpoint => path.EndsWith(endpoint, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Buffers the body into bytes and copies method, URI, version and all headers, then clears
    /// Authorization so AttachBearer sets the new token.
    /// </summary>
    private static async Task<HttpRequestMessage> CloneAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var clone = new HttpRequestMessage(request.Method, request.RequestUri)
        {
            Version = request.Version
        };

        if (request.Content != null)
        {
            var contentBytes = await request.Content.ReadAsByteArrayAsync(cancellationToken);
            clone.Content = new ByteArrayContent(contentBytes);
            foreach (var header in request.Content.Headers)
            {
                clone.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
        }

        foreach (var header in request.Headers)
        {
            clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        clone.Headers.Authorization = null;
        return clone;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _refreshLock.Dispose();
        }

        base.Dispose(disposing);
    }
}
