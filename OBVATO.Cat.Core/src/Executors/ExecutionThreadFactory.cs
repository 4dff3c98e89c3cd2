/*
 * Builds execution threads. Each new thread gets its own TestExecutor and DataSourceInitializer,
 * constructed directly rather than resolved from the container. Threads therefore share only the
 * logger, initializer provider, expectation factory and event aggregator passed to this factory.
 */
using OBVATO.Cat.Core.Events;
using OBVATO.Cat.Core.Executors.Initializers;
using OBVATO.Cat.Core.Expectations;
using Serilog;

namespace OBVATO.Cat.Core.Executors;

internal class ExecutionThreadFactory : IExecutionThreadFactory
{
    private readonly ILogger logger;
    private readonly IDataSourceInitializerProvider dataSourceInitializerProvider;
    private readonly IExpectationFactory expectationFactory;
    private readonly IEventAggregator eventAggregator;

    public ExecutionThreadFactory(ILogger logger, IDataSourceInitializerProvider dataSourceInitializerProvider, IExpectationFactory expectationFactory, IEventAggregator eventAggregator)
    {
        this.logger = logger;
        this.dataSourceInitializerProvider = dataSourceInitializerProvider;
        this.expectationFactory = expectationFactory;
        this.eventAggregator = eventAggregator;
    }

    /// <summary>
    /// Returns a new, uninitialized thread on every call. Initialize must be called on it before
    /// ProcessThread.
    /// </summary>
    public ExecutionThread CreateNewThread()
    {
        var testExecutor = new TestExecutor(this.expectationFactory, this.logger, this.eventAggregator);
        var dataSourceInitializer = new DataSourceInitializer(this.dataSourceInitializerProvider);

        return new ExecutionThread(this.logger, testExecutor, dataSourceInitializer);
    }
}
