/*
 * Reads the root-level Threads value as raw text, or null when it is absent, and wraps it in
 * RootScalarSettings without checking that it is an integer.
 */
using OBVATO.Cat.Core.Projects.ParsedObjects;
using OBVATO.Cat.Core.Utils;
using OBVATO.Cat.Core.Utils.Synonyms;

namespace OBVATO.Cat.Core.Projects.Providers.Yaml;

public class RootScalarSettingsParser : Parser
{
    public RootScalarSettingsParser(IDictionary<string, object> projectYaml) : base(projectYaml)
    { }
    
    /// <summary>
    /// This stays null until Parse runs.
    /// </summary>
    public RootScalarSettings RootScalarSettings { get; private set; }

    public override void Parse()
    {
        var threads = ParseThreads();
        
        
        RootScalarSettings = new RootScalarSettings(threads);
    }
    private string? ParseThreads()
    {
        return ParseRootSettingAsString("Threads", new SynonymSet("Threads"));
    }
}
