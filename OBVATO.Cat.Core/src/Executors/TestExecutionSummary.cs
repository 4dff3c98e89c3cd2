/*
 * Collects the finished test outputs of one run and keeps one counter per result code. Percentage
 * rates, a failure flag and a short text table are derived from these counters. Callers construct
 * it, call Add for each finished test, then set FinishedOn so that Duration becomes non-null.
 * StartedOn is taken at construction, so the measured duration includes any work done between
 * construction and FinishedOn being set.
 */
using OBVATO.Cat.Core.Expectations;
using OBVATO.Cat.Core.Instance.Limitations;
using OBVATO.Cat.Core.Utils.TableFormatting;
using System.Text;

namespace OBVATO.Cat.Core.Executors
{
    public class TestExecutionSummary
    {
        /// <summary>
        /// Formatter supplied by the caller and used only by GetShortSummary.
        /// </summary>
        private readonly ITableFormatter tableFormatter;

        public TestExecutionSummary(ITableFormatter tableFormatter)
        {
            this.tableFormatter = tableFormatter;

            ExecutionGuid = Guid.NewGuid();
            StartedOn = DateTime.Now;

            Results = new List<ITestOutput>();
        }

        public Guid ExecutionGuid { get; set; }
        public DateTime StartedOn { get; set; }
        public DateTime? FinishedOn { get; set; }

        /// <summary>
        /// Lifted nullable subtraction, so this stays null until FinishedOn is set.
        /// </summary>
        public TimeSpan? Duration => FinishedOn - StartedOn;

        public List<ITestOutput> Results { get; private set; }

        public int PassedCount { get; private set; }
        public int FailedCount { get; private set; }
        public int ErrorCount { get; private set; }
        public int NotYetExecutedCount { get; private set; }
        public int InconclusiveCount { get; private set; }
        public int WarningCount { get; private set; }
        public int SkippedCount { get; private set; }
        public int UnknownCount { get; private set; }
        public int TotalCount { get; private set; }
        public ChecksStatus? Checks { get; set; }
        public int ChecksNotGranted { get; set; }

        /// <summary>
        /// Rates are percentages rounded to one decimal with decimal Math.Round's default
        /// round-to-even rule: 2 passed of 3 gives 66.7, and 1 of 16 gives 6.25, which rounds to
        /// 6.2. An empty summary reports 0 instead of dividing by zero.
        /// </summary>
        public decimal PassRate => TotalCount == 0 ? 0 : Math.Round(PassedCount / (decimal)TotalCount * 100, 1);
        public decimal FailedRate => TotalCount == 0 ? 0 : Math.Round(FailedCount / (decimal)TotalCount * 100, 1);
        public decimal ErrorRate => TotalCount == 0 ? 0 : Math.Round(ErrorCount / (decimal)TotalCount * 100, 1);
        public decimal InconclusiveRate => TotalCount == 0 ? 0 : Math.Round(InconclusiveCount / (decimal)TotalCount * 100, 1);
        public decimal SkippedRate => TotalCount == 0 ? 0 : Math.Round(SkippedCount / (decimal)TotalCount * 100, 1);

        /// <summary>
        /// Only Passed and Skipped results are left out of this check; a Ready result, counted as
        /// not yet executed, makes the summary report failures.
        /// </summary>
        public bool HasFailures => FailedCount + ErrorCount + InconclusiveCount + UnknownCount + NotYetExecutedCount > 0;

        /// <summary>
        /// Counts the output in exactly one result bucket. An output whose TestResult is null, or
        /// is an enum value not listed below, raises CatException.
        /// </summary>
        public void Add(ITestOutput testOutput)
        {
            TotalCount++;
            Results.Add(testOutput);

            if (!testOutput.TestResult.HasValue)
            {
                throw new Exceptions.CatException("The test did not yet finish, cannot be added to the summary.", "Adding a test result to the summary.");
            }

            switch (testOutput.TestResult.Value)
            {
                case TestResult.Passed:
                    PassedCount++;
                    break;
                case TestResult.Failed:
                    FailedCount++;
                    break;
                case TestResult.Error:
                    ErrorCount++;
                    break;
                case TestResult.Inconclusive:
                    InconclusiveCount++;
                    break;
                case TestResult.Ready:
                    NotYetExecutedCount++;
                    break;
                case TestResult.Skipped:
                    SkippedCount++;
                    break;
                case TestResult.Unknown:
                    UnknownCount++;
                    break;
                default:
                    throw new Exceptions.CatException("Unhandled test result code: " + testOutput.TestResult.Value.ToString(), "Adding a test result to the summary: unhandled test result code.");
            }
        }

        public string GetShortSummary()
        {
            var output = new StringBuilder();
            tableFormatter.SetHeader("Passed", "Failed", "Error", "Inconclusive", "Total");
            // The ints are boxed through Cast<object> to fit the formatter's row type. Skipped has
            // no column, so Total can exceed the sum of the four counts shown.
            tableFormatter.AddRow(new[] { this.PassedCount, this.FailedCount, this.ErrorCount, this.InconclusiveCount, this.TotalCount }.Cast<object>());
            output.AppendLine(tableFormatter.GetTable());
            return output.ToString();
        }
    }
}
