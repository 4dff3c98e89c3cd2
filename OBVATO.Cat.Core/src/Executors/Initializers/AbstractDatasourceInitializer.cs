/*
 * Base for per-provider initializers that open, register and later close the connections one
 * thread needs. DataSourceInitializer calls InitializeProvider before InitializeDataSources, and
 * each derived class picks its own sources out of the full list it receives.
 */
using OBVATO.Cat.Core.Projects;
using Serilog;

namespace OBVATO.Cat.Core.Executors.Initializers;

public abstract class AbstractDatasourceInitializer(ILogger logger)
{
	protected readonly ILogger logger = logger;
	protected int threadNumber;

	/// <summary>
	/// The execution thread the initializer works for; it names the connections it opens.
	/// </summary>
	public int ThreadNumber { get => threadNumber; set => threadNumber = value; }

	public abstract void InitializeProvider(IConnectionManager connectionManager);
	public abstract void FinalizeProvider(IConnectionManager connectionManager);

	public abstract void InitializeDataSources(IConnectionManager connectionManager, IEnumerable<DataSourceDefinition> dataSources);
	public abstract void FinalizeDataSources(IConnectionManager connectionManager, IEnumerable<DataSourceDefinition> dataSources);
}
