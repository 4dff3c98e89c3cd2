using OBVATO.Cat.Core.Exceptions;

namespace OBVATO.Cat.Core.Providers.Exceptions;

/// <summary>
/// Raised when a provider was handed no settings of its own type: a wiring error, not a user's.
/// </summary>
public class ProviderSettingsMissingException : CatException
{
    public ProviderSettingsMissingException() : this("The provider settings are missing or of another provider.", string.Empty)
    {
    }

    public ProviderSettingsMissingException(string message, string context) : base($"{context} - {message}", message)
    {
    }
}
