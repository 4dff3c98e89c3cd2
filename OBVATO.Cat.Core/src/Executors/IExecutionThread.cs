/*
 * Declares a test-running worker that receives everything it needs through Initialize and is then
 * run with ProcessThread, which yields TestOutput values. Initialize takes a thread number, a
 * ConcurrentQueue of TestDefinition items, data sources, an optional test cap, output workers, an
 * execution Guid and a DuckDB session.
 */
using OBVATO.Cat.Core.Executors.Initializers;
using OBVATO.Cat.Core.Expectations;
using OBVATO.Cat.Core.Outputs;
using OBVATO.Cat.Core.Projects;
using System.Collections.Concurrent;

namespace OBVATO.Cat.Core.Executors;

public interface IExecutionThread
{
    int ThreadNumber { get; }

    ConcurrentQueue<TestDefinition> Queue { get; }

    IEnumerable<DataSourceDefinition> DataSources { get; }

    int? MaximumNumberOfTests { get; }

    IEnumerable<OutputWorker> OutputWorkers { get; }

    Guid ExecutionGuid { get; }

    IEnumerable<TestOutput> ProcessThread();

    void Initialize(int threadNumber, ConcurrentQueue<TestDefinition> queue, IEnumerable<DataSourceDefinition> dataSources, int? maximumNumberOfTests, IEnumerable<OutputWorker> outputWorkers, Guid executionGuid, SessionDuckDb sessionDuckDb);

    Exception Exception { get; }
}

/// <summary>
/// This internal factory returns the concrete ExecutionThread type rather than the IExecutionThread
/// interface.
/// </summary>
internal interface IExecutionThreadFactory
{
    ExecutionThread CreateNewThread();
}
