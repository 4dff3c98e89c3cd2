/*
 * Carries the resolved data source, expected row count and query from the parser to the
 * SetRowCount expectation.
 */
using OBVATO.Cat.Core.Projects;

namespace OBVATO.Cat.Core.Expectations.SetRowCount;

public class Settings(DataSourceDefinition dataSource, long expectedRowCount, string query) : ExpectationSettings
{
    public DataSourceDefinition DataSource { get; } = dataSource;
    public long ExpectedRowCount { get; } = expectedRowCount;
    public string Query { get; set; } = query;
}
