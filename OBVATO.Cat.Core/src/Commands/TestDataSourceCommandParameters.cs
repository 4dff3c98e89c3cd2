using OBVATO.Cat.Core.Projects;

namespace OBVATO.Cat.Core.Commands {
    /// <summary>
    /// Carries the <see cref="DataSourceDefinition"/> to <see cref="TestDataSourceCommand"/>.
    /// </summary>
    internal class TestDataSourceCommandParameters : CatCommandParameters {
        /// <summary>The DataSource definition to probe.</summary>
        public DataSourceDefinition DataSource { get; }

        /// <summary>
        /// Stores the definition as given; the command reads its name, provider string and settings
        /// without a null check.
        /// </summary>
        public TestDataSourceCommandParameters(DataSourceDefinition dataSource) {
            DataSource = dataSource;
        }
    }
}
