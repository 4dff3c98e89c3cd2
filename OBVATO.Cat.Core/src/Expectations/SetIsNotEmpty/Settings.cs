/*
 * Holds the single data source and query for a SetIsNotEmpty test.
 */
using OBVATO.Cat.Core.Projects;

namespace OBVATO.Cat.Core.Expectations.SetIsNotEmpty;

public class Settings(DataSourceDefinition dataSource, string query) : ExpectationSettings
{
    public DataSourceDefinition DataSource { get; } = dataSource;

    public string Query
    {
        get;
        set;
    } = query;

}
