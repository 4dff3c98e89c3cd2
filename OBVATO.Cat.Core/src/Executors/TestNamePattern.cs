/*
 * Turns a wildcard pattern into a reusable predicate over test definitions. Here * matches any run
 * of characters and ? matches one character, and the pattern must match the whole name, ignoring
 * case. Square brackets are removed from both the pattern and the name before comparing.
 */
using OBVATO.Cat.Core.Projects;
using System.Text.RegularExpressions;

namespace OBVATO.Cat.Core.Executors;

public static class TestNamePattern
{
    public static Func<TestDefinition, bool> Compile(string? pattern, bool raw = false)
    {
        if (pattern == null)
        {
            return _ => true;
        }

        string normalized = pattern.Replace("[", "").Replace("]", "").Trim();

        // A null, blank or brackets-only pattern matches every test.
        if (normalized.Length == 0)
        {
            return _ => true;
        }

        // Example: "[Sales].Order?" becomes "Sales.Order?", is escaped to "Sales\.Order\?", and
        // ends as the regex ^Sales\.Order.$.
        string escaped = Regex.Escape(normalized).
            Replace(@"\*", ".*").
            Replace(@"\?", ".");


        var regex = new Regex("^" + escaped + "$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

        // When raw is true, TestFullNameRaw is matched instead of TestFullName.
        return test => regex.IsMatch(StripBrackets(raw ? test.TestFullNameRaw : test.TestFullName));
    }

    public static bool IsMatch(string? pattern, TestDefinition test)
        => Compile(pattern, raw: false)(test);

    static string StripBrackets(string fullName)
        => fullName.Replace("[", "").Replace("]", "");
}
