namespace OBVATO.Cat.Core.Auth;

/// <summary>
/// Keeps the buyer's sign-in on this machine in a YAML file.
/// </summary>
public interface ITokenFileStore
{
    /// <summary>
    /// Where the sign-in is kept, in the directory CAT Engine keeps its configuration.
    /// </summary>
    string FilePath { get; }

    /// <summary>
    /// Whether a sign-in has been stored.
    /// </summary>
    bool Exists { get; }

    /// <summary>
    /// The stored sign-in, or null when there is none. Throws <see cref="NotAuthenticatedException"/> when what is there cannot be read.
    /// </summary>
    StoredPortalToken? Read();

    /// <summary>
    /// Stores <paramref name="token"/> in place of whatever is there.
    /// </summary>
    /// <param name="token">What the sign-in is presented with from here on.</param>
    /// <param name="tokenId">The token's id, kept so that giving the sign-in up can retire it.</param>
    /// <param name="expiresOn">When the token stops being accepted.</param>
    /// <param name="email">The account's email, shown back to the buyer.</param>
    void Write(string token, int tokenId, DateTimeOffset expiresOn, string email);

    /// <summary>
    /// Removes the stored sign-in when there is one.
    /// </summary>
    void Delete();
}
