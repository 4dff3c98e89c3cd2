/*
 * Supplies the personal access token from the CAT_PORTAL_TOKEN environment variable, returning
 * null when it is unset.
 */
using System;

namespace OBVATO.Cat.Core.Auth;

public sealed class EnvironmentPatTokenProvider : IPatTokenProvider
{
    public const string EnvironmentVariableName = "CAT_PORTAL_TOKEN";

    public string? GetToken() => Environment.GetEnvironmentVariable(EnvironmentVariableName);
}
