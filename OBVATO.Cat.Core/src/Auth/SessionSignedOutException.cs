using OBVATO.Cat.Core.Exceptions;

namespace OBVATO.Cat.Core.Auth;

/// <summary>
/// The email-and-password sign-in ended on the portal (expired or signed out) and could not be renewed.
/// </summary>
public sealed class SessionSignedOutException : CatException
{
    /// <summary>
    /// The message is also the telemetry text.
    /// </summary>
    public SessionSignedOutException(string message)
        : base(message, message)
    {
    }
}
