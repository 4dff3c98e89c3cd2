using OBVATO.Cat.Core.Instance.InvocationContextChecking;

namespace OBVATO.Cat.Core.Instance.Limitations;

/// <summary>
/// What a <see cref="Limitation"/> is checked against: the tool that runs CAT, its version and the plan in effect.
/// </summary>
public sealed record LimitationContext(CatTool CatTool, Version ToolVersion, Plan Plan)
{
    public static LimitationContext From(InvocationContext invocationContext, Plan plan)
        => new(invocationContext.CatTool, ParseVersion(invocationContext.ToolVersion), plan);

    /// <summary>
    /// Drops any pre-release or build suffix before parsing; a value that still does not parse becomes 0.0.0.
    /// </summary>
    private static Version ParseVersion(string? toolVersion)
    {
        if (string.IsNullOrWhiteSpace(toolVersion) || !Version.TryParse(toolVersion.Split('-', '+')[0], out var version))
        {
            return new Version(0, 0, 0);
        }

        return version;
    }
}
