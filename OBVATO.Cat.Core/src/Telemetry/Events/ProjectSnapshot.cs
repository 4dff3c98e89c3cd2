namespace OBVATO.Cat.Core.Telemetry.Events;

/// <summary>
/// The shape of a project without its names: the project name only hashed, lists, templates,
/// tests, data sources, queries and outputs by their IDs and settings used. T is what stands for
/// the tests: their definitions, or the groups a run executed.
/// </summary>
public record ProjectSnapshot<T>(string ProjectNameHash,
                                 int? Threads,
                                 ProjectListsTelemetry Lists,
                                 List<TestTelemetry> Templates,
                                 List<T> Tests,
                                 List<DataSourceTelemetry> DataSources,
                                 List<QueryTelemetry> Queries,
                                 List<OutputTelemetry> Outputs,
                                 AuthoringTelemetry Authoring);

/// <summary>
/// The project snapshot with one entry per test definition.
/// </summary>
public record ProjectSnapshot : ProjectSnapshot<TestTelemetry>
{
    public ProjectSnapshot(string projectNameHash, int? threads, ProjectListsTelemetry lists,
        List<TestTelemetry> templates, List<TestTelemetry> tests, List<DataSourceTelemetry> dataSources,
        List<QueryTelemetry> queries, List<OutputTelemetry> outputs, AuthoringTelemetry authoring)
        : base(projectNameHash, threads, lists, templates, tests, dataSources, queries, outputs, authoring)
    {
    }
}

/// <summary>
/// The project's lists of data sources, tests and queries.
/// </summary>
public record ProjectListsTelemetry(List<DataSourceListTelemetry> DataSourceLists,
                                    List<TestListTelemetry> TestLists,
                                    List<QueryListTelemetry> QueryLists);

/// <summary>
/// How the project is written: per list kind, how many items stand in the project file itself
/// (implicit lists) and how many in external lists; tests from templates, generated and tagged.
/// </summary>
public record AuthoringTelemetry(Dictionary<ListKind, int> ItemsInProjectFile,
                                 Dictionary<ListKind, int> ItemsInExternalLists,
                                 int TestsFromTemplates,
                                 int GeneratedTests,
                                 int TaggedTests);
