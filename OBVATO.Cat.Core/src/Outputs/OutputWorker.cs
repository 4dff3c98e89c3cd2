using OBVATO.Cat.Core.Exceptions;
using OBVATO.Cat.Core.Expectations;
using OBVATO.Cat.Core.Projects;
using System;

namespace OBVATO.Cat.Core.Outputs
{
    /// <summary>
    /// Base for a per-thread writer that sends test results to one output target.
    /// </summary>
    public abstract class OutputWorker
    {
        /// <summary>
        /// Each other object that this object is taking a part in. For example is a SQL Connection.
        /// </summary>
        internal object? Connection { get; set; }

        /// <summary>
        /// Each other object that this object is taking a part in. For example is a SQL Command.
        /// </summary>
        internal object? Command { get; set; }

        /// <summary>
        /// Number of thread for a worker.
        /// </summary>
        internal int ThreadNumber { get; set; }

        /// <summary>
        /// Name of datasource that is the target for the worker.
        /// </summary>
        internal string DataSourceName { get; set; }

        /// <summary>
        /// Saves test result to the target.
        /// </summary>
        internal abstract void SaveResult(TestOutput testOutput);

        /// <summary>
        /// Releases connection resources.
        /// </summary>
        internal virtual void Release()
        {
        }

        /// <summary>
        /// threadNumber and dataSourceName are only stored here; subclasses decide what they mean
        /// for their target.
        /// </summary>
        public OutputWorker(int threadNumber, string dataSourceName)
        {
            this.ThreadNumber = threadNumber;
            this.DataSourceName = dataSourceName;
        }

        /// <summary>
        /// Maps a column role to the matching value of a test result. A null catName, or a role
        /// with no case here, throws NotImplementedException.
        /// </summary>
        protected object GetValueFromTestOutput(TestOutput testOutput, CatName? catName, string projectName)
        {
            // Properties read through TestDefinition give null when the definition is missing, and
            // the tags give an empty string when they are missing. For example, tags a and b
            // become "a,b".
            object? value = catName switch
            {
                CatName.TestSuite => testOutput.TestSuite,
                CatName.TestOrder => testOutput.Order,
                CatName.TestCase => testOutput.TestCase,
                CatName.TestName => testOutput.TestName,
                CatName.TestFullName => testOutput.TestFullName,
                CatName.TestDescription => testOutput.Description,
                CatName.FirstDataSource => testOutput.FirstDataSource,
                CatName.FirstQuery => testOutput.FirstQuery,
                CatName.SecondDataSource => testOutput.SecondDataSource,
                CatName.SecondQuery => testOutput.SecondQuery,
                CatName.Expectation => testOutput.Expectation,
                CatName.Timeout => testOutput.TestDefinition?.Timeout,
                CatName.MaximumErrorsLogged => testOutput.TestDefinition?.MaximumErrorsLogged,
                CatName.TestTags => string.Join(",", testOutput.TestDefinition?.Tags ?? Array.Empty<string>()),
                CatName.TestKey => testOutput.TestDefinition?.Key,
                CatName.TestMetadata => testOutput.TestDefinition?.Metadata,
                CatName.ExecutionGuid => testOutput.ExecutionGuid,
                CatName.Project => projectName,
                CatName.TestResult => testOutput.TestResult.ToString(),
                CatName.StartedOn => testOutput.StartTime,
                CatName.FinishedOn => testOutput.EndTime,
                CatName.Message => testOutput.Message,
                CatName.RawMessage => testOutput.RawMessage,
                CatName.ThreadNumber => testOutput.ThreadNumber,
                CatName.Exception => testOutput.ExceptionMessage,
                CatName.NumberOfErrors => testOutput.NumberOfErrors,
                CatName.LogNumberOfErrors => testOutput.LogNumberOfErrors,
                _ => throw new NotImplementedException($"Unknown property: {catName}")
            };
            // Null becomes DBNull.Value so database parameters get SQL NULL. Because of this the
            // method never returns null.
            return value ?? DBNull.Value;
        }
    }
}
