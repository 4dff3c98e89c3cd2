namespace OBVATO.Cat.Core.Auth;

/// <summary>
/// Thread-safe in-memory implementation of <see cref="ITokenStore"/>.
/// Suitable for CLI and MCP stdio processes where there is no HTTP request scope.
/// </summary>
public sealed class InMemoryTokenStore : ITokenStore
{
    private readonly object _gate = new();
    private string? _accessToken;
    private string? _refreshToken;

    public string? AccessToken
    {
        get { lock (_gate) return _accessToken; }
    }

    public string? RefreshToken
    {
        get { lock (_gate) return _refreshToken; }
    }

    public void Set(string? accessToken, string? refreshToken)
    {
        // Both tokens change under one lock, so a reader never pairs a new access token with an
        // old refresh token.
        lock (_gate)
        {
            _accessToken = accessToken;
            _refreshToken = refreshToken;
        }
    }

    public void Clear()
    {
        // Clearing both under the gate keeps the pair consistent with Set.
        lock (_gate)
        {
            _accessToken = null;
            _refreshToken = null;
        }
    }
}
