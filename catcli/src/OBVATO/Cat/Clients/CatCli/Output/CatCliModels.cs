/*
 * Immutable records that the CLI writes out as JSON with System.Text.Json. SummaryModel gathers a
 * project summary with counts and per-kind row lists, and the two test records share fields, with
 * the detail form adding a template and properties.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Text.Json.Serialization;


namespace OBVATO.Cat.Clients.CatCli.Output;

public sealed record SummaryModel(
    string View,
    SummaryProject Project,
    SummaryCounts Counts,
    IReadOnlyList<DataSourceRow> DataSources,
    IReadOnlyList<QueryRow> Queries,
    IReadOnlyList<SuiteRow> Suites,
    IReadOnlyList<TemplateRow> Templates,
    IReadOnlyList<OutputRow> Outputs,
    IReadOnlyList<ListRow> Lists)
{

   /// <summary>
   /// JsonIgnore keeps this flag out of the JSON, since View already carries the same information.
   /// </summary>
   [JsonIgnore]
   public bool Raw => View == ShowView.Raw;
}

/// <summary>
/// Order is typed object, so its JSON shape follows whatever runtime value is passed in.
/// </summary>
public sealed record TestListItem(
    string Kind,
    string FullName,
    string Suite,
    object Order,
    string TestCase,
    string Name,
    string Expectation,
    IReadOnlyList<string> DataSources,
    IReadOnlyList<string> Tags);

/// <summary>
/// Properties is ordered, so its keys are written in insertion order.
/// </summary>
public sealed record TestDetailItem(
    string Kind,
    string FullName,
    string Suite,
    object Order,
    string TestCase,
    string Name,
    string Expectation,
    IReadOnlyList<string> DataSources,
    IReadOnlyList<string> Tags,
    string Template,
    OrderedDictionary<string, string> Properties);
