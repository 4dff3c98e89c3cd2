namespace OBVATO.Cat.Core.Auth;

/// <summary>
/// How this process presents itself to the portal.
/// </summary>
public enum AuthMethod
{
    /// <summary>
    /// The buyer signed in with email and password; calls carry the access token of
    /// <see cref="ITokenStore"/>, renewed with its refresh token.
    /// </summary>
    EmailAndPassword,

    /// <summary>
    /// Calls carry the personal access token of <see cref="IPatTokenProvider"/>; nothing renews it.
    /// </summary>
    Pat
}
