namespace OBVATO.Cat.Core.Providers;

/// <summary>
/// One available provider: <c>OBVATO.Cat.Core.Providers.{Name}.v{Version}.{Name}Provider</c> and its
/// settings parser beside it, named in projects as <see cref="FullName"/> (Name@Version).
/// </summary>
public record ProviderInfo(string Name, int Version, Type ProviderType, Type SettingsParserType)
{
    public string FullName => $"{Name}@{Version}";
}
