namespace OBVATO.Cat.Core.Auth;

/// <summary>
/// The pair of tokens the buyer signs in with, held for as long as this process runs.
/// </summary>
public interface ITokenStore
{
    /// <summary>
    /// Null when nobody is signed in in this process.
    /// </summary>
    string? AccessToken { get; }
    string? RefreshToken { get; }
    /// <summary>
    /// Replaces both tokens together; either may be null.
    /// </summary>
    void Set(string? accessToken, string? refreshToken);
    void Clear();
}
