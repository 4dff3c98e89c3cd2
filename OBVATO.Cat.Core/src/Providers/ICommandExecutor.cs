/*
 * Runs a query as a command against one data source, also given all data sources, and returns a
 * CommandResult.
 */
using OBVATO.Cat.Core.Expectations;
using OBVATO.Cat.Core.Projects;

namespace OBVATO.Cat.Core.Providers;

public interface ICommandExecutor
{
    CommandResult InvokeCommand(string query, DataSourceDefinition dataSource, IEnumerable<DataSourceDefinition> allDataSources);
}
