namespace OBVATO.Cat.Core.Auth;

/// <summary>Where the portal credential an invocation carries was taken from.</summary>
public enum PortalTokenSource
{
    /// <summary>The caller's own credential — the environment variable, taking precedence over the token file.</summary>
    EnvironmentVariable,

    /// <summary>The token read from the token file store.</summary>
    TokenFile
}
