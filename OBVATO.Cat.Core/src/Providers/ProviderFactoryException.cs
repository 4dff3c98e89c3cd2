/*
 * Exception for provider creation failures that keeps the provider name-and-version and a context
 * string alongside the message, joining all three in Message.
 */
using System;

namespace OBVATO.Cat.Core.Providers;

public class ProviderFactoryException : Exception
{
    public string ProviderNameAndVersion { get; }
    public string Context { get; }
    public string CustomMessage { get; }

    public ProviderFactoryException(string message, string providerNameAndVersion, string context)
    {
        ProviderNameAndVersion = providerNameAndVersion;
        Context = context;
        CustomMessage = message;
    }

    /// <summary>
    /// The base constructor gets no message, so this override supplies the text, rebuilt from the
    /// three properties on each read.
    /// </summary>
    public override string Message => $"{CustomMessage}. Provider name and version: {ProviderNameAndVersion}. Context: {Context}";
}
