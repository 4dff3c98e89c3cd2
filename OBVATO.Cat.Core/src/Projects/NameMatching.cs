/*
 * Supplies one string comparer that trims both sides and then compares them ordinally ignoring
 * case, so " Report " and "report" are equal.
 */
using System;

using OBVATO.Cat.Core.Projects;
using OBVATO.Cat.Core.Projects.Lists;

namespace OBVATO.Cat.Core.Projects
{
    /// <summary>
    /// Case-insensitive, trim-aware name matcher used everywhere project names
    /// are compared (projects, tests, datasources, queries).
    /// </summary>
    public static class NameMatching
    {
        public static readonly StringComparer Comparer = new TrimmedIgnoreCaseComparer();

        public static bool Same(string a, string b) =>
            Comparer.Equals(a, b);

        private sealed class TrimmedIgnoreCaseComparer : StringComparer
        {
            public override int Compare(string x, string y) =>
                StringComparer.OrdinalIgnoreCase.Compare(x?.Trim(), y?.Trim());

            public override bool Equals(string x, string y) =>
                StringComparer.OrdinalIgnoreCase.Equals(x?.Trim(), y?.Trim());

            /// <summary>
            /// Trims before hashing so strings that are equal under Equals also get equal hashes.
            /// Hashed collections keyed by this comparer depend on that.
            /// </summary>
            public override int GetHashCode(string obj) =>
                StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Trim());
        }
    }
}
