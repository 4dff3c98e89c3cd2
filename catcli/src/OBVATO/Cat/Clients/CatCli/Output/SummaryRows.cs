/*
 * Immutable records holding a summary: project location and threads, overall counts, and one row
 * type per listed category, compared by value.
 */
namespace OBVATO.Cat.Clients.CatCli.Output;

/// <summary>
/// Threads is typed object, so it accepts any value, including null.
/// </summary>
public sealed record SummaryProject(string File, string WorkingDirectory, object Threads);

/// <summary>
/// Only TestsOnEnteredData may be null.
/// </summary>
public sealed record SummaryCounts(
    int Tests, int Suites, int DataSources, int Queries, int Templates, int Outputs, int? TestsOnEnteredData);

public sealed record DataSourceRow(string Name, string Provider, int? Tests);
public sealed record QueryRow(string Name, string DataSource);
public sealed record SuiteRow(string Suite, int Tests, int? Templates);
public sealed record TemplateRow(string Template, string Metadata, int? Tests);
public sealed record OutputRow(string Kind, string Target);
public sealed record ListRow(string Name, string Holds, string Provider, int Items);
