namespace OBVATO.Cat.Core.Auth;

/// <summary>
/// The one place, shared by the container's portal clients, that says how this process signs in.
/// </summary>
public sealed class PortalAuthContext
{
    /// <summary>
    /// <see cref="AuthMethod.EmailAndPassword"/> until the session sets <see cref="AuthMethod.Pat"/>.
    /// </summary>
    public AuthMethod AuthMethod { get; set; } = AuthMethod.EmailAndPassword;
}
