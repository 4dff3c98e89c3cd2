/*
 * Scans the assembly once, at construction, for expectation kinds and keeps them two ways: a list
 * sorted by name, and a lookup that ignores case. ExpectationFactory uses these to turn a test's
 * type name into the parser and expectation types it resolves.
 */
using OBVATO.Cat.Core.Instance.CatCatalog;

namespace OBVATO.Cat.Core.Expectations;

/// <summary>
/// The expectation kinds of this assembly: every namespace Expectations.{Name} that holds both a
/// public Parser (an ExpectationSettingsParser) and a public Expectation. Names are matched
/// without regard to case.
/// </summary>
public class CatExpectationCatalog : ICatExpectationCatalog
{
    private const string KindsNamespace = "OBVATO.Cat.Core.Expectations";

    public CatExpectationCatalog()
    {
        // Only public, concrete types in sub-namespaces are candidates. The trailing dot keeps
        // types of the kinds namespace itself out.
        var types = typeof(Expectation).Assembly.GetTypes()
            .Where(t => t.IsPublic && !t.IsAbstract && t.Namespace != null && t.Namespace.StartsWith(KindsNamespace + "."))
            .ToList();

        var kinds = new List<ExpectationInfo>();
        foreach (var expectationType in types.Where(t => t.Name == nameof(Expectation) && t.IsSubclassOf(typeof(Expectation))))
        {
            var name = expectationType.Namespace!.Substring(KindsNamespace.Length + 1);
            // A deeper namespace, such as Utils.SetsComparison, gives a name with a dot and is
            // skipped, so only direct children become kinds.
            if (name.Contains('.'))
            {
                continue;
            }

            var parserType = types.FirstOrDefault(t => t.Namespace == expectationType.Namespace
                                                       && t.Name == "Parser"
                                                       && t.IsSubclassOf(typeof(ExpectationSettingsParser)));
            // A folder with an Expectation but no matching Parser yields no kind.
            if (parserType != null)
            {
                kinds.Add(new ExpectationInfo(name, parserType, expectationType));
            }
        }

        All = kinds.OrderBy(k => k.ExpectationName, StringComparer.Ordinal).ToList();
        // The lookup ignores case, so two kinds whose names differ only in case would make
        // ToDictionary throw.
        ByName = All.ToDictionary(k => k.ExpectationName, StringComparer.OrdinalIgnoreCase);
    }

    public IReadOnlyDictionary<string, ExpectationInfo> ByName { get; }

    public IReadOnlyList<ExpectationInfo> All { get; }
}
