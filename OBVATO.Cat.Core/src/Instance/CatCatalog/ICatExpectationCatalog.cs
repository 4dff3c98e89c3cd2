using OBVATO.Cat.Core.Expectations;

namespace OBVATO.Cat.Core.Instance.CatCatalog;

/// <summary>
/// Read-only view of the loaded expectation catalog.
/// </summary>
public interface ICatExpectationCatalog
{
    /// <summary>
    /// A name lookup and a full list over the same loaded entries.
    /// </summary>
    IReadOnlyDictionary<string, ExpectationInfo> ByName { get; }
    IReadOnlyList<ExpectationInfo> All { get; }
}
