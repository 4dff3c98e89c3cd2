using System.Collections.Generic;
using System.Linq;

namespace OBVATO.Cat.Core.Telemetry.Events;

/// <summary>
/// One test run: how it was invoked, the checks taken, the project's shape with its tests folded
/// into executed groups, and the distinct exceptions. Names travel only hashed.
/// </summary>
public class RunTestsEvent : TelemetryEvent
{
    public override string EventCode => "execute_tests";

    /// <summary>
    /// Starts empty rather than null so readers can enumerate results without a null check.
    /// </summary>
    public IEnumerable<ExecuteTestsTelemetry> TestResults { get; set; } = Enumerable.Empty<ExecuteTestsTelemetry>();
    public int IncludeTagsCount { get; set; }
    public int ExcludeTagsCount { get; set; }
    public bool SkipAllOutputs { get; set; }
    public System.Guid? OpenProjectTelemetryID { get; set; }

    public ProjectSnapshot<ExecutedTestGroup>? Snapshot { get; set; }

    /// <summary>
    /// Where the checks came from (a ChecksSource member), null when the run counted none.
    /// </summary>
    public string? ChecksSource { get; set; }
    public int ChecksRequested { get; set; }
    public int ChecksGranted { get; set; }
    public int ChecksGivenBack { get; set; }

    /// <summary>
    /// Number of test IDs the run was filtered to; whether a name filter was given.
    /// </summary>
    public int FilterByTestID { get; set; }
    public bool FilterByName { get; set; }
    /// <summary>
    /// Numbers of include and exclude tags.
    /// </summary>
    public int IncludeTags { get; set; }
    public int ExcludeTags { get; set; }

    public int ThreadsRequested { get; set; }
    public int ThreadsEffective { get; set; }
    public bool ThreadsCappedByPlan { get; set; }

    public long WallClockMs { get; set; }
    /// <summary>
    /// Upper bucket edges of each group's duration histogram; the last bucket is open.
    /// </summary>
    public long[] DurationHistogramEdgesMs { get; set; } = System.Array.Empty<long>();

    /// <summary>
    /// All distinct exceptions of the run; DistinctExceptions may list only the most frequent.
    /// </summary>
    public int DistinctExceptionCount { get; set; }
    public List<DistinctException> DistinctExceptions { get; set; } = new();
}
