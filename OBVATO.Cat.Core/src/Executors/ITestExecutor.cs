/*
 * Runs one TestDefinition against the data sources with a connection manager and returns a
 * TestOutput.
 */
using OBVATO.Cat.Core.Expectations;
using OBVATO.Cat.Core.Projects;

namespace OBVATO.Cat.Core.Executors
{
    public interface ITestExecutor
    {
        public TestOutput Execute(TestDefinition test, IEnumerable<DataSourceDefinition> dataSources, IConnectionManager connectionManager, int threadNumber);
    }
}
