namespace OBVATO.Cat.Core.Auth;

/// <summary>
/// Resolves the single credential an invocation sends to the portal — the environment variable ahead of the token
/// store, resolved once.
///
/// It does not consult the <see cref="InMemoryTokenStore"/>.
/// </summary>
public sealed class PortalTokenProvider : IPatTokenProvider
{
    /// <summary>The variable a CI runner sets to carry its PersonalAccessToken.</summary>
    public const string EnvironmentVariableName = "CAT_PORTAL_TOKEN";

    private readonly object _lock = new();
    private readonly ITokenFileStore _tokenFileStore;
    private readonly Func<string?> _readVariable;
    private bool _resolved;
    private PortalToken? _token;

    public PortalTokenProvider(ITokenFileStore tokenFileStore)
        : this(tokenFileStore, () => Environment.GetEnvironmentVariable(EnvironmentVariableName))
    {
    }

    /// <summary>
    /// The reader is injectable so the precedence can be exercised without touching the process
    /// environment.
    /// </summary>
    internal PortalTokenProvider(ITokenFileStore tokenFileStore, Func<string?> readVariable)
    {
        _tokenFileStore = tokenFileStore;
        _readVariable = readVariable;
    }

    /// <summary>True when <see cref="EnvironmentVariableName"/> is set to real text — the CI path.</summary>
    public bool VariableIsSet => !string.IsNullOrWhiteSpace(_readVariable());

    /// <summary>
    /// Resolves the credential once for this invocation; later calls return the memoised result until
    /// <see cref="Reset"/> is called.
    /// </summary>
    public PortalToken? Resolve()
    {
        lock (_lock)
        {
            if (_resolved) return _token;

            // The variable is read again on each unresolved call, so a change after a Reset is
            // picked up.
            var raw = _readVariable();
            // Whitespace-only text counts as unset and falls through to the token file, matching
            // VariableIsSet.
            if (!string.IsNullOrWhiteSpace(raw))
            {
                _token = new PortalToken(raw, PortalTokenSource.EnvironmentVariable);
            }
            else
            {
                var stored = _tokenFileStore.Read();
                // A missing file leaves the token null; that null is still memoised, so the store
                // is not read again until Reset.
                _token = stored is null
                    ? null
                    : new PortalToken(stored.Token, PortalTokenSource.TokenFile, stored.TokenId, stored.ExpiresOn, stored.Email);
            }

            // Set only after a successful read, so if the file store throws, the next call retries
            // instead of returning a cached null.
            _resolved = true;
            return _token;
        }
    }

    /// <summary>
    /// The resolved token value, or null when nothing is available. It is the same call for an environment
    /// variable and for a token file.
    /// </summary>
    public string? GetToken() => Resolve()?.Value;

    /// <summary>Forgets the memoised credential so the next call resolves it again.</summary>
    public void Reset()
    {
        // Both fields are cleared under the same lock Resolve holds, so no caller sees the flag
        // and token out of step.
        lock (_lock)
        {
            _resolved = false;
            _token = null;
        }
    }
}
