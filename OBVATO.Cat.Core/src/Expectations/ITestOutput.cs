/*
 * Declares the read-only record of one test run. It covers the result and messages, timing and
 * exceptions, the test's identity, data sources and queries, and the expectation. It also holds
 * error and row counts per side, counts for each kind of logged difference, and the scan outcome.
 * Most members are nullable, so consumers must allow for values a run never set.
 */
using OBVATO.Cat.Core.Executors;
using OBVATO.Cat.Core.Projects;
using OBVATO.Cat.Core.Telemetry.Events;
using System.Collections.Concurrent;
using System.Text.Json.Serialization;

namespace OBVATO.Cat.Core.Expectations
{
    public interface ITestOutput
    {
        Guid ExecutionGuid { get;  }

        TestResult? TestResult { get;  }

        string? Message { get;  }

        string? RawMessage { get; }

        DateTime? StartTime { get;  }

        DateTime? EndTime { get;  }

        TimeSpan? Duration { get;  }

        string ExceptionMessage { get;  }

        List<ExceptionInfo> Exceptions { get;  }

        /// <summary>
        /// TestDefinition and ThreadNumber are the only members with setters, so only these two can
        /// be assigned after the output exists.
        /// </summary>
        TestDefinition? TestDefinition { get; set; }

        Guid? TestDefinitionGuid { get;  }

        string TestName { get;  }

        string TestFullName { get; }

        string? TestSuite { get;  }

        string? TestCase { get;  }

        string Description { get;  }

        string FirstDataSource { get;  }

        string FirstQuery { get;  }

        string? SecondDataSource { get;  }

        string? SecondQuery { get;  }

        string Expectation { get;  }

        int? NumberOfErrors { get;  }

        int ThreadNumber { get; set; }

        long? FirstRowsRead { get; }

        long? SecondRowsRead { get; }

        int? LoggedMissingInFirst { get; }

        int? LoggedMissingInSecond { get; }

        int? LoggedDifferentValues { get; }

        int? LoggedUnclassified { get; }

        ScanOutcome? Scan { get; }
    }

    /// <summary>
    /// JsonStringEnumConverter makes System.Text.Json write and read each member by name, such as
    /// "Passed", rather than by number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum TestResult
    {
        Ready,
        Unknown,
        Error,
        Failed,
        Passed,
        Inconclusive,
        Skipped,
        Running
    }
}
