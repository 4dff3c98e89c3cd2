using System;
using System.Collections.Generic;
using System.Linq;
using OBVATO.Cat.Core.Exceptions;

namespace OBVATO.Cat.Core.Projects.Loaders
{
    /// <summary>
    /// Checks that no two loaded data sources, and no two loaded queries, declare the same name.
    ///
    /// Names are matched the way data source lookup matches them: case-insensitively, surrounding whitespace ignored. So "central_db" and "Central_DB" count as the same name, as they do everywhere
    /// else in CAT.
    ///
    /// A name that cannot be read, or is empty, is skipped: it must reach the loader's own error rather than a duplicate error pointing at a null.
    /// </summary>
    public static class ProjectNamesValidator
    {
        /// <summary>
        /// Throws a CatException listing every data source name and every query name that is declared more than once; returns when there is none.
        /// </summary>
        public static void EnsureUnique(IEnumerable<DataSourceDefinition> dataSources, IEnumerable<QueryDefinition> queries)
        {
            // Each name is read through DeclaredName, so a definition whose name getter throws
            // contributes null instead of ending the check.
            List<List<string>> duplicatedDataSources = Duplicates(dataSources.Select(ds => DeclaredName(() => ds.Name)));
            List<List<string>> duplicatedQueries = Duplicates(queries.Select(q => DeclaredName(() => q.QueryName)));

            if (duplicatedDataSources.Count == 0 && duplicatedQueries.Count == 0)
            {
                return;
            }

            List<string> lines = ["The project declares a name more than once. Names of data sources and of queries are unique, whatever their case and the whitespace around them."];

            // Data source groups are listed before query groups. The two are checked separately,
            // so a query may share a data source's name.
            lines.AddRange(duplicatedDataSources.Select(g => Line("Data source", g)));
            lines.AddRange(duplicatedQueries.Select(g => Line("Query", g)));
            lines.Add("Rename one of each.");

            throw new CatException(string.Join(Environment.NewLine, lines), "The project declares a data source or query name more than once.");
        }

        // The name as the definition renders it - Name and QueryName throw when their row has no name, which is what the loaders turn into their own error; here it is skipped.
        private static string DeclaredName(Func<string> name)
        {
            try
            {
                return name();
            }
            catch (Exception)
            {
                // A null returned here is dropped by the whitespace filter in Duplicates.
                return null;
            }
        }

        private static string Line(string kind, List<string> spellings)
        {
            // e.g. "Data source 'central_db' is declared 2 times: 'central_db', ' Central_DB'."
            // The first spelling is the one met first, since GroupBy keeps first-occurrence order.
            return $"{kind} '{spellings[0]}' is declared {spellings.Count} times: {string.Join(", ", spellings.Select(s => "'" + s + "'"))}.";
        }

        // Missing, empty and whitespace-only names are left out; they are the loaders' error, not a duplicate.
        private static List<List<string>> Duplicates(IEnumerable<string> names)
        {
            return names
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .GroupBy(n => n, NameMatching.Comparer)
                .Where(g => g.Count() > 1)
                .Select(g => g.ToList())
                .ToList();
        }
    }
}
