/*
 * Turns data source lists into DataSourceDefinition values.
 */
using OBVATO.Cat.Core.Projects.Lists;

namespace OBVATO.Cat.Core.Projects.Loaders;

public interface IDataSourceLoader
{
    IEnumerable<DataSourceDefinition> Load(IEnumerable<DataSourceList> dataSourceLists);
}
