/*
 * Runs a set of tests across a given number of threads and returns a TestExecutionSummary. The
 * filter and the checks allowance default to null and skipAllOutputs defaults to false, so callers
 * can leave them out.
 */
using OBVATO.Cat.Core.Executors.Initializers;
using OBVATO.Cat.Core.Expectations;
using OBVATO.Cat.Core.Outputs;
using OBVATO.Cat.Core.Projects;

namespace OBVATO.Cat.Core.Executors;

public interface ITestsExecutor
{
    TestExecutionSummary ExecuteTests(IEnumerable<TestDefinition> tests, IEnumerable<DataSourceDefinition> dataSources, IEnumerable<OutputDefinition> outputDefinitions, int numberOfThreads, int? maximumNumberOfTests, string projectName, Guid executionGuid, SessionDuckDb sessionDuckDb, TestsFilter testsFilter = null, bool skipAllOutputs = false, ChecksAllowance checks = null);
}
