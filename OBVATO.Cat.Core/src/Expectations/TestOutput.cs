/*
 * Holds the result of one test run as a mutable object. The executor fills the run fields: result,
 * messages, times, row counts and logged difference counts. The test's descriptive fields are read
 * through TestDefinition on each access and fall back to empty text or null when no definition is
 * attached.
 */
using OBVATO.Cat.Core.Projects;
using OBVATO.Cat.Core.Telemetry.Events;

namespace OBVATO.Cat.Core.Expectations
{
    /// <summary>
    /// The outcome of one test run. The test's own details (name, suite, queries, ...) are read
    /// from <see cref="TestDefinition"/>; the run details are set by the executor.
    /// </summary>
    public class TestOutput : ITestOutput
    {
        public Guid ExecutionGuid { get; set; }

        public TestResult? TestResult { get; set; }

        public string? Message { get; set; }

        public string? RawMessage { get; set; }

        public DateTime? StartTime { get; set; }

        public DateTime? EndTime { get; set; }

        /// <summary>
        /// Null until both the start and the end time are known.
        /// </summary>
        public TimeSpan? Duration => EndTime - StartTime;

        /// <summary>
        /// Starts as empty text rather than null, so readers need no null check.
        /// </summary>
        public string ExceptionMessage { get; set; } = "";

        /// <summary>
        /// Starts as an empty list, so exceptions can be added without creating one first.
        /// </summary>
        public List<ExceptionInfo> Exceptions { get; set; } = [];

        /// <summary>
        /// None of the derived properties below is stored, so setting a new definition changes all
        /// of them at once.
        /// </summary>
        public TestDefinition? TestDefinition { get; set; }

        public Guid? TestDefinitionGuid => TestDefinition?.TestDefinitionID;

        /// <summary>
        /// Gives empty text when no definition is attached, unlike the suite, case and second-set
        /// fields, which stay null.
        /// </summary>
        public string TestName => TestDefinition?.Name ?? "";

        public string TestFullName => TestDefinition?.TestFullName ?? "";

        public string? TestSuite => TestDefinition?.Suite;

        public string? TestCase => TestDefinition?.TestCase;

        public int? Order => TestDefinition?.Order;

        public string Description => TestDefinition?.Description ?? "";

        public string FirstDataSource => TestDefinition?.FirstDataSource ?? "";

        public string FirstQuery => TestDefinition?.FirstQuery ?? "";

        public string? SecondDataSource => TestDefinition?.SecondDataSource;

        public string? SecondQuery => TestDefinition?.SecondQuery;

        public string Expectation => TestDefinition?.Expectation ?? "";

        public bool? LogNumberOfErrors => TestDefinition?.LogNumberOfErrors;

        public int? NumberOfErrors { get; set; }

        public int ThreadNumber { get; set; }

        public long? FirstRowsRead { get; set; }

        public long? SecondRowsRead { get; set; }

        public int? LoggedMissingInFirst { get; set; }

        public int? LoggedMissingInSecond { get; set; }

        public int? LoggedDifferentValues { get; set; }

        public int? LoggedUnclassified { get; set; }

        public ScanOutcome? Scan { get; set; }
    }
}
