/*
 * Decides whether a list provider allows writeback, with a case-insensitive match against a
 * one-entry list holding yaml@1.
 */
namespace OBVATO.Cat.Core.Projects.Lists;

public static class ListConstants
{
    private static readonly IReadOnlyList<string> WritebackSupportedProviders = new[]
    {
        "yaml@1"
    };

    public static bool SupportsWriteback(string provider)
        => WritebackSupportedProviders.Contains(provider, StringComparer.OrdinalIgnoreCase);
}
