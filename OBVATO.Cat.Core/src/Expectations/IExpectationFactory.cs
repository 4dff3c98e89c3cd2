/*
 * Builds an Expectation from a test type name, its settings Row, the data sources and a context
 * string. The connection manager is optional and defaults to null.
 */
using OBVATO.Cat.Core.Executors;
using OBVATO.Cat.Core.Projects;
using OBVATO.Cat.Core.Providers;

namespace OBVATO.Cat.Core.Expectations
{
    public interface IExpectationFactory
    {
        Expectation GetExpectation(string testTypeName, Row settings, IEnumerable<DataSourceDefinition> connections, string context, IConnectionManager? connectionManager = null);
    }
}
