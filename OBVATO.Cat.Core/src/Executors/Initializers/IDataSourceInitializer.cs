using OBVATO.Cat.Core.Projects;

namespace OBVATO.Cat.Core.Executors.Initializers
{
    /// <summary>
    /// Opens and closes provider state around a run; FinalizeProviders should be given the same
    /// data sources that were initialized.
    /// </summary>
    public interface IDataSourceInitializer
    {
        /// <summary>
        /// The execution thread whose connections are opened and closed; handed to each initializer.
        /// </summary>
        int ThreadNumber { get; set; }

        void InitializeProviders(IConnectionManager connectionManager, IEnumerable<DataSourceDefinition> dataSources);

        void FinalizeProviders(IConnectionManager connectionManager, IEnumerable<DataSourceDefinition> dataSources);
    }
}
