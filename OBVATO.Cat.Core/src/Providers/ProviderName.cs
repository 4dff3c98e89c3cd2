/*
 * Holds a provider as a name plus an integer version, written as Name@Version. Parse turns that
 * text back into a record and reports any malformed input as a CatException.
 */
using System;
using OBVATO.Cat.Core.Exceptions;

namespace OBVATO.Cat.Core.Providers
{
    public record ProviderName(string Name, int Version)
    {
        public string FullName => $"{Name}@{Version}";

        public static ProviderName Parse(string providerNameAndVersion)
        {
            if (providerNameAndVersion.IndexOf('@') == -1)
                throw GetException(providerNameAndVersion, "@ is missing.");

            // Parts are trimmed and empty ones are dropped, so " SqlServer @ 2 " gives
            // ["SqlServer", "2"], while "@2" leaves one part and fails the count check below.
            string[] nameAndVersion = providerNameAndVersion.Split('@', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            if (nameAndVersion.Length != 2)
                throw GetException(providerNameAndVersion, "Either provider or version or both are missing or there are too many @ characters.");

            if (!int.TryParse(nameAndVersion[1], out var version))
                throw GetException(providerNameAndVersion, "The version part of the name is not an integer.");

            return new ProviderName(nameAndVersion[0], version);
        }

        /// <summary>
        /// Builds both CatException messages. The first quotes the offending input and the second
        /// leaves it out, and each ends with the specific sub-error.
        /// </summary>
        private static CatException GetException(string providerNameAndVersion, string subError)
        {
            string commonError = $"Error when parsing provider name and version: '{providerNameAndVersion}'. " +
                $"It is expected in format ProviderName@VersionNumber (e.g., SqlServer@2). ";

            string userError = $"Error when parsing provider name and version'. " +
                $"It is expected in format ProviderName@VersionNumber (e.g., SqlServer@2).";

            return new CatException(
                commonError + subError, userError + subError);
        }
    }
}
