using System;
using System.Collections.Generic;
using System.Linq;
using OBVATO.Cat.Core.Projects;
using OBVATO.Cat.Core.Providers;

namespace OBVATO.Cat.Core.Expectations.Utils
{
    /// <summary>
    /// Resolves a name to its <see cref="DataSourceDefinition"/>, falling back to the
    /// built-in <see cref="EnteredData"/> source.
    /// </summary>
    public static class DataSourceResolver
    {
        /// <summary>
        /// Name of the built-in entered-data source.
        /// </summary>
        public const string EnteredDataName = "EnteredData";

        /// <summary>
        /// Provider string of the built-in entered-data source.
        /// </summary>
        public const string EnteredDataProvider = "EnteredData@1";

        /// <summary>
        /// Uses an empty Guid. The name and provider match the constants above.
        /// </summary>
        private static readonly DataSourceDefinition EnteredData =
            new DataSourceDefinition(
                new Row("built-in data source") { { "Name", EnteredDataName }, { "Provider", EnteredDataProvider } },
                Guid.Empty);

        public static DataSourceDefinition? Find(
            IEnumerable<DataSourceDefinition> dataSources, string name)
        {
            // A user-defined source with the same name takes precedence over the built-in one.
            DataSourceDefinition? existing = dataSources
                .FirstOrDefault(ds => NameMatching.Same(ds.Name, name));
            if (existing != null) return existing;

            if (NameMatching.Same(EnteredDataName, name)) return EnteredData;

            return null;
        }

        /// <summary>
        /// Lists the defined names and adds EnteredData once, unless a defined source already uses
        /// that name under the same matching rule as Find.
        /// </summary>
        public static IReadOnlyList<string> KnownNames(
            IEnumerable<DataSourceDefinition> dataSources)
        {
            List<string> names = dataSources.Select(ds => ds.Name).ToList();
            if (!names.Any(n => NameMatching.Same(n, EnteredDataName)))
            {
                names.Add(EnteredDataName);
            }
            return names;
        }
    }
}
