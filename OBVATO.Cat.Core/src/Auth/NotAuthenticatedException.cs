using OBVATO.Cat.Core.Exceptions;

namespace OBVATO.Cat.Core.Auth;

/// <summary>
/// Nobody is signed in, or the portal would not take the personal access token presented.
/// </summary>
public sealed class NotAuthenticatedException : CatException
{
    /// <summary>
    /// The message tells the buyer how to sign in; it is also the telemetry text.
    /// </summary>
    public NotAuthenticatedException(string message)
        : base(message, message)
    {
    }
}
