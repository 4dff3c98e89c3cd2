using OBVATO.Cat.Core.Utils.Synonyms;

namespace OBVATO.Cat.Core.Projects;

/// <summary>
/// The column names a list row is read by; each set is handed on from <see cref="CatSynonym"/>.
/// </summary>
public static class ReservedNames
{
    /// <summary>
    /// The name of a list.
    /// </summary>
    public static SynonymSet Name => new("Name");

    public static SynonymSet TestName => CatSynonym.GetSynonyms(CatName.TestName);

    public static SynonymSet Expectation => CatSynonym.Expectation;

    /// <summary>
    /// A test row with a Metadata value is a template.
    /// </summary>
    public static SynonymSet Metadata => CatSynonym.GetSynonyms(CatName.TestMetadata);
}
