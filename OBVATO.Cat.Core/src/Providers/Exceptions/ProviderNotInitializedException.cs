using OBVATO.Cat.Core.Exceptions;

namespace OBVATO.Cat.Core.Providers.Exceptions;

/// <summary>
/// Raised when a provider is read before its reader exists.
/// </summary>
public class ProviderNotInitializedException : CatException
{
    public ProviderNotInitializedException(string message, string context) : base($"{context} - {message}", message)
    {
    }
}
