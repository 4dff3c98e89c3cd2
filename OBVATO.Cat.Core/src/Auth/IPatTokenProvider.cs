namespace OBVATO.Cat.Core.Auth;

/// <summary>
/// The personal access token that identifies the buyer on this machine.
/// </summary>
public interface IPatTokenProvider
{
    /// <summary>The token the sign-in presents, or <see langword="null"/> when the machine does not identify anyone.</summary>
    PortalToken? Resolve();

    /// <summary>The resolved token as text, or <see langword="null"/> when the machine does not identify anyone.</summary>
    string? GetToken();

    /// <summary>Forgets the resolution, forcing the next call to resolve the token again.</summary>
    void Reset();

    /// <summary>True when the token variable is set.</summary>
    bool VariableIsSet { get; }
}
