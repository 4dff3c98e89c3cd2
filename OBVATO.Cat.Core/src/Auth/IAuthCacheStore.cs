namespace OBVATO.Cat.Core.Auth;

/// <summary>
/// Holds the last whole answer the portal gave about who the buyer is, on this machine.
/// </summary>
public interface IAuthCacheStore
{
    /// <summary>
    /// Stores the answer in place of whatever is there.
    /// </summary>
    void Write(string blob);

    /// <summary>
    /// The stored answer, or null when nothing has been stored.
    /// </summary>
    string? Read();

    /// <summary>
    /// Removes the stored answer when there is one.
    /// </summary>
    void Clear();
}
