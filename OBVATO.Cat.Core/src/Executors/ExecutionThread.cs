/*
 * Runs the tests of one worker. Initialize stores the queue, data sources, output workers and
 * optional session DuckDB. ProcessThread then dequeues tests until the queue is empty, runs each
 * through the test executor with this thread's own ConnectionManager, stamps the execution GUID
 * and hands the result to every output worker. DuckDB sources share one session connection
 * registered in the manager, while the data source initializer opens and closes the connections of
 * all other sources. A failure is caught and stored in Exception instead of being thrown. Output
 * workers, providers and the session connection are released on both success and failure.
 */
using System.Collections.Concurrent;
using DuckDB.NET.Data;
using OBVATO.Cat.Core.Events;
using OBVATO.Cat.Core.Executors.Initializers;
using OBVATO.Cat.Core.Outputs;
using OBVATO.Cat.Core.Projects;
using Serilog;

namespace OBVATO.Cat.Core.Executors;

internal class ExecutionThread : IExecutionThread
{
    private readonly ILogger logger;
    private readonly ITestExecutor testExecutor;
    private readonly IDataSourceInitializer dataSourceInitializer;
    private readonly IConnectionManager connectionManager;
    /// <summary>
    /// Only Initialize sets this. ProcessThread throws, which is then caught and stored in
    /// Exception, if it was never called.
    /// </summary>
    private bool isInitialized;


    public int ThreadNumber { get; private set; }
    public ConcurrentQueue<TestDefinition> Queue { get; private set; }
    public IEnumerable<DataSourceDefinition> DataSources { get; private set; } = [];
    public IEnumerable<OutputWorker> OutputWorkers { get; private set; } = [];
    public int? MaximumNumberOfTests { get; private set; }
    /// <summary>
    /// Assigned only when the queue is fully drained without error. After a failure it keeps its
    /// previous value.
    /// </summary>
    public IEnumerable<Expectations.TestOutput> Results { get; private set; } = [];
    public Guid ExecutionGuid { get; private set; }
    public Exception? Exception { get; private set; }
    public SessionDuckDb? SessionDuckDb { get; private set; }


    public ExecutionThread(ILogger logger, ITestExecutor testExecutor, IDataSourceInitializer dataSourceInitializer)
    {
        this.logger = logger;
        this.testExecutor = testExecutor;
        this.dataSourceInitializer = dataSourceInitializer;
        // Each thread builds its own manager, so connections registered here are never visible to
        // another ExecutionThread.
        this.connectionManager = new ConnectionManager(logger);
    }

    public IEnumerable<Expectations.TestOutput> ProcessThread()
    {
        var numberOfTests = 0;
        var testOutputs = new List<Expectations.TestOutput>();
        // DuckDB sources get the shared session connection. The rest are left to the initializer,
        // and the two lists do not overlap.
        var duckDbSources = this.DataSources.Where(DuckDbSourceSelector.IsDuckDbSource).ToList();
        var notDuckDbSources = this.DataSources.Where(ds => !DuckDbSourceSelector.IsDuckDbSource(ds)).ToList();
        DuckDBConnection? sessionDuckDbConnection = null;
        try
        {
            if (!this.isInitialized)
            {
                throw new Exception("Cannto process the thread, it is not initialized.");
            }

            this.logger.Debug("Execution of thread number {threadNumber} started.", this.ThreadNumber);

            // Connect to DuckDb session if needed,
            // otherwise the session won't be closed when the thread is finished, because the other connections are closed.
            if (this.SessionDuckDb != null && duckDbSources.Count > 0)
            {
                sessionDuckDbConnection = this.ConnectToSessionDuckDb(this.SessionDuckDb, duckDbSources);
            }

            // Must run before the output workers are wired, because their Output slot connections
            // are registered by the initializer.
            this.dataSourceInitializer.InitializeProviders(this.connectionManager, notDuckDbSources);
            foreach (var outputWorker in this.OutputWorkers)
            {
                // Null when no Output slot connection was registered for the worker's data source.
                outputWorker.Connection = this.connectionManager.GetPerThreadAndDataSourceConnection(outputWorker.DataSourceName, ConnectionSlot.Output);
            }
            
            // TryDequeue ends the loop as soon as the queue is empty, including when other
            // consumers emptied it first.
            while (this.Queue.TryDequeue(out var test))
            {
                this.logger.Debug("Thread {threadNumber} is executing test {testFullName}.", this.ThreadNumber, test.TestFullName);
                // The full DataSources list, DuckDB sources included, is passed so the executor
                // can look up connections for either kind.
                var testResult = this.testExecutor.Execute(test, this.DataSources, this.connectionManager, this.ThreadNumber);
                testResult.ExecutionGuid = this.ExecutionGuid;
                testOutputs.Add(testResult);
                foreach (var outputWorker in this.OutputWorkers)
                {
                    outputWorker.SaveResult(testResult);
                }

                this.logger.Debug("Thread {threadNumber} finished execution of test {testFullName}.", this.ThreadNumber, test.TestFullName);
                numberOfTests++;
            }

            this.Results = testOutputs;
            
            this.logger.Information("Thread {threadNumber} in execution {ExecutionGuid} executed {numberOfTests} tests.", this.ThreadNumber, this.ExecutionGuid, numberOfTests);
            // The finally block still runs after this return.
            return testOutputs;
        }
        catch (Exception ex)
        {
            // The caller must check Exception. The tests finished before the failure are still
            // returned below, but Results is not updated.
            this.Exception = ex;
            this.logger.Error(ex, "There was an error in execution thread {threadNumber}.", this.ThreadNumber);
        }
        finally
        {
            this.logger.Information("Execution thread number {threadNumber} finished, it executed {numberOfTests} tests.", this.ThreadNumber, numberOfTests);
            foreach(var outputWorker in this.OutputWorkers)
            {
                outputWorker.Release();
            }
            // Only non-DuckDB sources are finalized. The session connection is disposed separately
            // below.
            this.dataSourceInitializer.FinalizeProviders(this.connectionManager, notDuckDbSources);
            
            // Null when no session DuckDB was given or no source is DuckDB, because no connection
            // was opened then.
            sessionDuckDbConnection?.Dispose();
        }

        return testOutputs;
    }

    /// <summary>
    /// Opens one connection and registers it under FirstQuery and SecondQuery for every DuckDB
    /// source, and as the per-thread "DuckDB" connection. For two sources that makes five entries
    /// that all point to the same connection. The caller owns disposal.
    /// </summary>
    private DuckDBConnection ConnectToSessionDuckDb(SessionDuckDb sessionDuckDb, IEnumerable<DataSourceDefinition> duckDbSources)
    {
        var duckDbConnection = sessionDuckDb.OpenConnection();
        foreach (var dataSource in duckDbSources)
        {
            this.connectionManager.AddPerThreadAndDataSourceConnection(dataSource.Name, ConnectionSlot.FirstQuery, duckDbConnection);
            this.connectionManager.AddPerThreadAndDataSourceConnection(dataSource.Name, ConnectionSlot.SecondQuery, duckDbConnection);
        }

        this.connectionManager.AddPerThreadConnection("DuckDB", duckDbConnection);
        return duckDbConnection;
    }

    public void Initialize(int threadNumber, ConcurrentQueue<TestDefinition> queue,
        IEnumerable<DataSourceDefinition> dataSources, int? maximumNumberOfTests,
        IEnumerable<OutputWorker> outputWorkers, Guid executionGuid, SessionDuckDb? sessionDuckDb)
    {
        this.SessionDuckDb = sessionDuckDb;
        this.OutputWorkers = outputWorkers;
        this.MaximumNumberOfTests = maximumNumberOfTests;
        this.DataSources = dataSources;
        this.Queue = queue;
        this.ThreadNumber = threadNumber;
        // The initializer receives the same thread number.
        this.dataSourceInitializer.ThreadNumber = threadNumber;
        this.ExecutionGuid = executionGuid;
        this.isInitialized = true;
    }
}
