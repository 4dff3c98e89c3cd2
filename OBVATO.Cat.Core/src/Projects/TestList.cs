using OBVATO.Cat.Core.Providers;
using System;
using System.Collections.Generic;

namespace OBVATO.Cat.Core.Projects
{
    /// <summary>
    /// A named collections of <see cref="TestDefinition"/> of a given provider.
    /// If <see cref="IsImplicit"/> is true then this list was not defined by a user explicitely.
    /// </summary>
    public class TestList
    {
        public int Order { get; set; }
        /// <summary>
        /// Each instance gets a new ID unless a caller assigns one.
        /// </summary>
        public Guid TestListID { get; set; } = Guid.NewGuid();
        public string ProviderNameAndVersion { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// The constructor always overwrites this initial row, so a null settings argument leaves
        /// the field null.
        /// </summary>
        public Row Settings = new Row("tests list");

        public bool IsImplicit { get; }
        public List<TestDefinition> Tests { get; set; } = new List<TestDefinition>();
        public TestList(string providerNameAndVersion, string name, Row settings, bool isImplicit = false)
        {
            IsImplicit = isImplicit;
            ProviderNameAndVersion = providerNameAndVersion;
            Name = name;
            this.Settings = settings;
        }
        /// <summary>
        /// With Order 1, Name "t" and provider "X" this gives "# 1: t (X)".
        /// </summary>
        public string FullName => $"# {Order}: {Name ?? "no name"} ({ProviderNameAndVersion})";
    }
}
