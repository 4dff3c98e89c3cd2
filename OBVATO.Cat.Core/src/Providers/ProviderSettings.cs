/*
 * Base types for provider settings, each of which holds a query. A parser takes a raw settings Row
 * plus a context and stores what its subclass's parse returns.
 */
namespace OBVATO.Cat.Core.Providers;

public abstract class ProviderSettings
{
    public string Query { get; set; }
}

public abstract class ProviderSettingsParser
{
    public Row Settings { get; }
    public string Context { get; }
    public ProviderSettings ParsedSettings { get; private set; }

    protected abstract ProviderSettings parse();

    public ProviderSettingsParser(Row settings, string context)
    {
        Settings = settings;
        Context = context;
        // This runs after Settings and Context are assigned, so parse can read both.
        ParsedSettings = parse();
    }
}
