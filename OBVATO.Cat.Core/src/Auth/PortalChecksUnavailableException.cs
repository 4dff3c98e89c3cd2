using OBVATO.Cat.Core.Exceptions;

namespace OBVATO.Cat.Core.Auth;

/// <summary>
/// Thrown when the portal's check capability cannot be reached or gives a reply that is not a clean allow or a
/// clean refusal.
/// </summary>
public sealed class PortalChecksUnavailableException : CatException
{
    /// <summary>
    /// The same text is passed as both base arguments, so the technical and user-facing messages
    /// always match.
    /// </summary>
    public PortalChecksUnavailableException(string message, Exception? inner = null)
        : base(message, message, inner)
    {
    }
}
