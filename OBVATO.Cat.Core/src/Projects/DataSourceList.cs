using OBVATO.Cat.Core.Providers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OBVATO.Cat.Core.Projects
{
    /// <summary>
    /// A named collections of <see cref="DataSourceDefinition"/> of a given provider.
    /// If <see cref="IsImplicit"/> is true then this list was not defined by a user explicitely.
    /// </summary>
    public class DataSourceList
    {
        public int Order { get; set; }
        /// <summary>
        /// Each instance gets a new ID unless a caller assigns one, so two lists built from the
        /// same settings never share an ID.
        /// </summary>
        public Guid DataSourceListID { get; set; } = Guid.NewGuid();
        public string ProviderNameAndVersion { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// The constructor always overwrites this initial row, so a null settings argument leaves
        /// the field null.
        /// </summary>
        public Row Settings = new Row("Data source list");

        public bool IsImplicit { get; }
        public List<DataSourceDefinition> DataSources { get; set; } = new List<DataSourceDefinition>();

        public DataSourceList(string providerNameAndVersion, string name, Row settings, bool isImplicit = false)
        {
            IsImplicit = isImplicit;
            ProviderNameAndVersion = providerNameAndVersion;
            Name = name;
            this.Settings = settings;
        }

        /// <summary>
        /// With Order 2, Name null and provider "X 1.0" this gives "# 2: no name (X 1.0)".
        /// </summary>
        public string FullName => $"# {Order}: {Name ?? "no name"} ({ProviderNameAndVersion})";

        public string AllDataSourceNames
        {
            get
            {
                // Empty string when there are no data sources, otherwise for example "'a', 'b'".
                return string.Join(", ", DataSources.Select(ds => $"'{ds.Name}'"));
            }
        }
    }
}
