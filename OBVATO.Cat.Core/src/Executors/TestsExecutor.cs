/*
 * Runs a set of tests on parallel worker threads and returns the combined summary. The input is
 * narrowed in a fixed order: the optional filter, then the maximumNumberOfTests limit, then the
 * number of granted checks. Tests cut by either limit are not run but are still reported as
 * Inconclusive. DuckDB sources needed by the remaining tests are loaded and outputs are prepared
 * before any thread starts; each ExecutionThread then takes tests from one shared concurrent queue
 * and feeds its own output workers. When all threads have finished, a failed thread makes the
 * outputs release their handles and its exception is rethrown; otherwise the outputs are completed
 * with the summary.
 */
using System.Collections.Concurrent;
using OBVATO.Cat.Core.Events;
using OBVATO.Cat.Core.Events.Messages;
using OBVATO.Cat.Core.Exceptions;
using OBVATO.Cat.Core.Expectations;
using OBVATO.Cat.Core.Outputs;
using OBVATO.Cat.Core.Outputs.Utils;
using OBVATO.Cat.Core.Projects;
using OBVATO.Cat.Core.Utils.TableFormatting;
using Autofac;
using Serilog;
using OBVATO.Cat.Core.Executors.Initializers;
using OBVATO.Cat.Core.Utils.FilePathResolver;

namespace OBVATO.Cat.Core.Executors
{
    /// <summary>
    /// This class manages execution of all tests.
    /// </summary>
    class TestsExecutor : ITestsExecutor
    {
        private readonly ILogger logger;
        /// <summary>
        /// A factory, so each execution builds its summary with a fresh formatter instance.
        /// </summary>
        private readonly Func<ITableFormatter> tableFormatter;
        private readonly IExecutionThreadFactory executionThreadFactory;
        private readonly DatabaseObjectNameParser databaseNameParser;
        private readonly IEventAggregator eventAggregator;
        private readonly IPathResolver pathResolver;
        private readonly ILifetimeScope lifetimeScope;

        public TestsExecutor(ILogger logger, Func<ITableFormatter> tableFormatter, IExecutionThreadFactory executionThreadFactory, DatabaseObjectNameParser databaseNameParser,
            IEventAggregator eventAggregator, IPathResolver pathResolver, ILifetimeScope lifetimeScope)
        {
            this.logger = logger;
            this.tableFormatter = tableFormatter;
            this.executionThreadFactory = executionThreadFactory;
            this.databaseNameParser = databaseNameParser;
            this.eventAggregator = eventAggregator;
            this.pathResolver = pathResolver;
            this.lifetimeScope = lifetimeScope;
        }

        public TestExecutionSummary ExecuteTests(
            IEnumerable<TestDefinition> tests,
            IEnumerable<DataSourceDefinition> dataSources,
            IEnumerable<OutputDefinition> outputDefinitions,
            int numberOfThreads,
            int? maximumNumberOfTests,
            string projectName,
            Guid executionGuid,
            SessionDuckDb? sessionDuckDb,
            TestsFilter? testsFilter = null,
            bool skipAllOutputs = false,
            ChecksAllowance? checks = null)
        {
            // Validation of parameters.
            if (numberOfThreads <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(numberOfThreads), $"Number of threads must be 1 or higher, you set {numberOfThreads}");
            }

            logger.Debug("Preparing execution of tests - creating a queue for test to be processed.");

            // The summary's StartedOn is taken here, so the reported duration also covers
            // filtering, DuckDB loading and output preparation. The generated ExecutionGuid is
            // replaced with the caller's.
            var output = new TestExecutionSummary(this.tableFormatter()) { ExecutionGuid = executionGuid };

            IEnumerable<TestDefinition> includedTests = testsFilter != null
                ? testsFilter.FilterTestDefinitions(tests)
                : tests;

            List<TestDefinition> selectedTests = new();
            IEnumerable<TestDefinition> testsToBeExcluded = Array.Empty<TestDefinition>();

            // Tests are limited by the user by the --limit-tests option.
            // limiting tests for trial users
            if (maximumNumberOfTests.HasValue)
            {
                // Example: 10 included tests with a limit of 6 gives 6 selected tests and 4
                // excluded ones, which are reported only after the threads finish.
                selectedTests = includedTests.Take(maximumNumberOfTests.Value).ToList();
                testsToBeExcluded = includedTests.Skip(maximumNumberOfTests.Value);
            }
            else
            {
                selectedTests = includedTests.ToList();
            }

            // Build the effective test source
            // Start excluding tests that exceed the number of allowed checks.
            List<TestDefinition> testsExcludedForChecks = new();
            // Continuing the example, a grant of 4 splits the 6 selected tests into 4 to run and 2
            // excluded for checks. Math.Max treats a negative grant as 0, which excludes every
            // selected test.
            if (checks != null && checks.Granted < selectedTests.Count)
            {
                testsExcludedForChecks = selectedTests
                    .Skip(Math.Max(0, checks.Granted))
                    .ToList();

                selectedTests = selectedTests
                    .Take(Math.Max(0, checks.Granted))
                    .ToList();
            }

            // Clamped to the number of tests but kept at 1 or more: 8 requested threads with 4
            // tests gives 4, and 0 tests still gives 1 thread.
            int effectiveThreadCount = Math.Max(1, Math.Min(numberOfThreads, selectedTests.Count));

            if (effectiveThreadCount < numberOfThreads)
            {
                logger.Information("Using {cappedNumberOfThreads} execution thread(s) instead of {numberOfThreads}, there are only {numberOfTests} tests to execute.",
                    effectiveThreadCount, numberOfThreads, selectedTests.Count);
            }

            numberOfThreads = effectiveThreadCount;

            // Figure out which data sources the selected tests actually need and build any DuckDB data sources before any threads or the output pipeline start.
            IReadOnlyList<DataSourceDefinition> sourcesToMaterialize = sessionDuckDb != null
                ? DuckDbSourceSelector.SelectForTests(selectedTests, dataSources)
                : Array.Empty<DataSourceDefinition>();

            // DuckDB is used only when a session was passed in and at least one selected test
            // needs a DuckDB source; otherwise no run scope is opened and the threads receive
            // null.
            SessionDuckDb? activeSessionDuckDb = sourcesToMaterialize.Count > 0 ? sessionDuckDb : null;
            using IDisposable? runScope = activeSessionDuckDb?.BeginRun();

            // The run scope from BeginRun is disposed by the using declaration when this method
            // returns or throws, and the sources are loaded inside it before any thread starts.
            if (activeSessionDuckDb != null)
            {
                logger.Information("The tests to execute need {count} DuckDB data source(s): {sources:l}.",
                    sourcesToMaterialize.Count,
                    string.Join(", ", sourcesToMaterialize.Select(ds => ds.Name)));

                activeSessionDuckDb.LoadSources(sourcesToMaterialize, dataSources, pathResolver);
            }

            // Create the executors and tell them what test they should execute.
            // Add tests to test queue.
            var testQueue = new ConcurrentQueue<TestDefinition>(selectedTests);

            // All threads dequeue from the single ConcurrentQueue, so each test is taken by one
            // thread and faster threads take more tests. Each tuple pairs a thread with its task.
            var threads = new List<Tuple<ExecutionThread, Task>>(numberOfThreads);

            logger.Debug("Creating output manager.");
            var outputManager = new OutputManager(outputDefinitions, dataSources, logger, databaseNameParser, pathResolver, lifetimeScope);

            // When outputs are skipped, nothing is created or prepared here and no output workers
            // are made.
            if (skipAllOutputs == false)
            {
                try
                {
                    outputManager.CreateOutputs();
                    outputManager.Prepare();

                    outputManager.CreateOutputWorkers(numberOfThreads, projectName);
                }
                catch
                {
                    // StartRun succeeded in CreateOutputs but a later step threw, so the outputs would never get a chance to Release their file handles.
                    outputManager.Release();
                    // Rethrowing after Release hands the original setup error to the caller.
                    throw;
                }
            }
            else
            {
                logger.Information("Output generation is disabled (except for standard console output).");
            }

            logger.Debug("Creating and starting threads.");
            for (int threadNumber = 0; threadNumber < numberOfThreads; threadNumber++)
            {
                var executionThread = executionThreadFactory.CreateNewThread();

                logger.Information("Starting execution thread number {threadNumber}.", threadNumber);

                // Each thread receives only the output workers created for its own thread number.
                var threadOutputWorkers = outputManager.OutputWorkers.Where(ow => ow.ThreadNumber == threadNumber).ToArray();
                logger.Debug("Thread {threadNumber} - adding  {count} thread output workers for thread: {@threadOutputWorkers}.", threadNumber, threadOutputWorkers.Count(), threadOutputWorkers);

                executionThread.Initialize(threadNumber, testQueue, dataSources, maximumNumberOfTests,
                    threadOutputWorkers, executionGuid, activeSessionDuckDb);


                // Tasks are created unstarted, so every thread is initialized before any of them
                // starts taking tests from the queue.
                var task = new Task(() => executionThread.ProcessThread());
                threads.Add(new Tuple<ExecutionThread, Task>(executionThread, task));
            }

            foreach (var t in threads)
            {
                logger.Verbose("TestsExecutor is starting thread");
                t.Item2.Start();
            }

            logger.Debug("Waiting for all threads to finish.");
            // Blocks until every thread task has completed.
            Task.WaitAll(threads.Select(t => t.Item2).ToArray());

            foreach (var t in threads)
            {
                // Results are added thread by thread, in each thread's own order, not in overall
                // execution order.
                foreach (var result in t.Item1.Results)
                {
                    output.Add(result);
                }
            }

            // Tests cut by the test limit are reported as Inconclusive with zero duration. They
            // publish the same finished message as executed tests, so listeners and the summary
            // both count them.
            foreach (var testToBeExcluded in testsToBeExcluded)
            {
                logger.Warning("{testDefinition} - not executing, the number of tests exceeded the limit. Please consider starting a trial or buying a license.", testToBeExcluded.TestFullName);

                var message = $"Not executed: the number of tests exceeded the limit. Please register to raise the limit or buy a license to remove it completly";
                var notExecutedDueToTestsExceedingLimit = new TestOutput()
                {
                    TestDefinition = testToBeExcluded,
                    Message = message,
                    StartTime = DateTime.Now,
                    EndTime = DateTime.Now,
                    TestResult = TestResult.Inconclusive,
                    RawMessage = message
                };

                eventAggregator.PublishMessage(new TestFinishedMessage(this, notExecutedDueToTestsExceedingLimit));

                output.Add(notExecutedDueToTestsExceedingLimit);
            }

            // Tests cut by the checks grant are reported the same way, using the grant's own
            // message. checks is non-null here because this list is filled only when checks was
            // given.
            foreach (var skippedDueToChecks in testsExcludedForChecks)
            {
                logger.Warning("{testDefinition} - not executing, the daily limit of checks was reached.",
                    skippedDueToChecks.TestFullName);

                var notExecutedDueToChecks = new TestOutput
                {
                    TestDefinition = skippedDueToChecks,
                    Message = checks!.NotGrantedMessage,
                    StartTime = DateTime.Now,
                    EndTime = DateTime.Now,
                    TestResult = TestResult.Inconclusive,
                    RawMessage = checks.NotGrantedMessage
                };

                eventAggregator.PublishMessage(new TestFinishedMessage(this, notExecutedDueToChecks));

                output.Add(notExecutedDueToChecks);
            }


            foreach (var t in threads)
            {
                // Thread exceptions are checked only after all results and excluded tests have
                // been added. The first failing thread in list order releases the outputs and its
                // exception is rethrown, so Complete is not called.
                if (t.Item1.Exception != null)
                {
                    logger.Fatal(t.Item1.Exception, "There was an error during execution of thread {threadNumber}.", t.Item1.ThreadNumber);
                    // The outputs are not completed, but they free their file handles.
                    outputManager.Release();
                    throw t.Item1.Exception;
                }
            }

            // Executed results plus both kinds of excluded results should equal the filtered test
            // count; a mismatch is only logged.
            if (output.TotalCount != includedTests.Count())
            {
                logger.Error("Crosscheck failed - the total number of tests to execute was {testsToExecute}, but real number of results is {resultsCount}.", tests.Count(), output.TotalCount);
            }

            logger.Debug("All threads finished.");
            output.FinishedOn = DateTime.Now;

            // Outputs are completed with the finished summary, whose Duration is now non-null.
            outputManager.Complete(output);

            logger.Information("The execution took {duration}.", output.Duration);

            return output;
        }
    }
}
