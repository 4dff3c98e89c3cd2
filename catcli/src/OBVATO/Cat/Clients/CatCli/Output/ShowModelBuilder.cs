using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.RegularExpressions;
using OBVATO.Cat.Core.Executors;
using OBVATO.Cat.Core.Expectations.Utils;
using OBVATO.Cat.Core.Outputs;
using OBVATO.Cat.Core.Projects;
using OBVATO.Cat.Core.Projects.Lists;
using OBVATO.Cat.Core.Utils.Synonyms;
using Serilog;

namespace OBVATO.Cat.Clients.CatCli.Output;

/// <summary>
/// Builds the data behind <c>cat show</c>: the project summary, the selected tests (with the
/// same selection logic <c>cat run</c> uses) and their settings — each either <em>as written</em>
/// (raw) or <em>resolved</em>.
/// </summary>
public static class ShowModelBuilder
{
    private const string Test = "test";
    private const string Template = "template";

    /// <summary>
    /// The summary as displayed: the project, counts, data sources, queries, suites, templates,
    /// outputs and lists.
    /// <para>
    /// Resolved (<paramref name="raw"/> false): data sources carry the number of tests using them,
    /// queries carry the data source their name matches, suites group every test, each template
    /// carries its instance count, and each list shows how many of its items got combined in.
    /// Raw: data sources and queries as written; suites split tests from templates; templates as
    /// written.
    /// </para>
    /// </summary>
    public static SummaryModel Summary(Project project, bool raw)
    {
        return raw ? WrittenSummary(project) : ResolvedSummary(project);
    }

    private static SummaryModel ResolvedSummary(Project project)
    {
        var dataSources = project.DataSources.Select(ds => new DataSourceRow(
            ds.Name,
            ds.ProviderTypeAndVersion,
            project.Tests.Count(t => NameMatching.Same(t.FirstDataSource, ds.Name)
                                     || NameMatching.Same(t.SecondDataSource, ds.Name))
        )).ToList();
        // A data source actually named EnteredData is counted as an ordinary source in its row, so
        // the manually entered count is zero then; otherwise tests that name EnteredData without a
        // defined source are counted here instead.
        var manuallyEntered = project.DataSources.Any(ds => NameMatching.Same(ds.Name, DataSourceResolver.EnteredDataName))
            ? 0
            : project.Tests.Count(t => NameMatching.Same(t.FirstDataSource, DataSourceResolver.EnteredDataName)
                                       || NameMatching.Same(t.SecondDataSource, DataSourceResolver.EnteredDataName));
        var queries = project.Queries.Select(q => new QueryRow(
            q.QueryName,
            DataSourceResolver.Find(project.DataSources, q.DataSourceName)?.Name
        )).ToList();
        var suites = project.Tests.GroupBy(t => t.Suite)
            .Select(g => new SuiteRow(g.Key, g.Count(), null))
            .ToList();
        // Instances are matched to their template by ID, so a template that generated no tests
        // shows zero.
        var templates = project.TestTemplates
            .Select(tt => new TemplateRow(tt.TestFullName, tt.Metadata,
                project.Tests.Count(t => t.TestTemplateID == tt.TestDefinitionID)))
            .ToList();
        var lists = new List<ListRow>();
        lists.AddRange(project.DataSourceLists.Select(l => new ListRow(
            l.Name, "data sources", l.ProviderNameAndVersion,
            project.DataSources.Count(d => d.DataSourceListID == l.DataSourceListID))));
        lists.AddRange(project.QueryLists.Select(l => new ListRow(
            l.Name, "queries", l.ProviderNameAndVersion,
            project.Queries.Count(q => q.QueryListID == l.QueryListID))));
        lists.AddRange(project.TestLists.Select(l => new ListRow(
            l.Name, "tests", l.ProviderNameAndVersion,
            project.Tests.Count(t => t.TestListID == l.TestListID))));
        var outputs = OutputRows(project);
        return new SummaryModel(
            ShowView.Resolved,
            ProjectInfo(project, project.Threads),
            new SummaryCounts(project.Tests.Count, suites.Count, dataSources.Count,
                queries.Count, templates.Count, outputs.Count, manuallyEntered),
            dataSources,
            queries,
            suites,
            templates,
            outputs,
            lists);
    }

    private static SummaryModel WrittenSummary(Project project)
    {
        var dataSources = project.DataSources.Select(ds => new DataSourceRow(
            ds.NameRaw, ds.ProviderTypeAndVersionRaw, null)).ToList();
        var queries = project.Queries.Select(q => new QueryRow(
            q.QueryNameRaw, q.DataSourceNameRaw)).ToList();
        // Each entry is tagged true when it is a template, so one grouping by written suite yields
        // both a test count and a template count per suite.
        var suites = project.Tests.Select(t => (t, false))
            .Concat(project.TestTemplates.Select(t => (t, true)))
            .GroupBy(x => x.Item1.SuiteRaw)
            .Select(g => new SuiteRow(g.Key,
                g.Count(x => !x.Item2),
                g.Count(x => x.Item2)))
            .ToList();
        var templates = project.TestTemplates.Select(tt => new TemplateRow(
            tt.TestFullNameRaw, tt.MetadataRaw, null)).ToList();
        var lists = new List<ListRow>();
        lists.AddRange(project.DataSourceLists.Select(l => new ListRow(
            WrittenName(l), "data sources", WrittenProvider(l),
            project.DataSources.Count(d => d.DataSourceListID == l.DataSourceListID))));
        lists.AddRange(project.QueryLists.Select(l => new ListRow(
            WrittenName(l), "queries", WrittenProvider(l),
            project.Queries.Count(q => q.QueryListID == l.QueryListID))));
        // In raw mode a test list's count includes templates generated from it, since templates
        // are shown as written alongside tests.
        lists.AddRange(project.TestLists.Select(l => new ListRow(
            WrittenName(l), "tests", WrittenProvider(l),
            project.Tests.Count(t => t.TestListID == l.TestListID)
            + project.TestTemplates.Count(t => t.TestListID == l.TestListID))));
        var outputs = OutputRows(project);
        return new SummaryModel(
            ShowView.Raw,
            ProjectInfo(project,
                string.IsNullOrWhiteSpace(project.ThreadsRaw) ? "1" : project.ThreadsRaw.Trim()),
            new SummaryCounts(project.Tests.Count, suites.Count, dataSources.Count,
                queries.Count, project.TestTemplates.Count, outputs.Count, null),
            dataSources,
            queries,
            suites,
            templates,
            outputs,
            lists);
    }

    private static SummaryProject ProjectInfo(Project project, object? threads)
    {
        return new SummaryProject(
            project.ProjectPathInfo?.ResolvedPath,
            project.ProjectPathInfo?.ResolvedDirectory,
            threads);
    }

    /// <summary>
    /// A list's name, as written in its settings.
    /// </summary>
    private static string? WrittenName(IProjectList list)
    {
        // The name is read with a one-word synonym set, so only the literal Name key counts here.
        return list.Settings.GetOptionalValue<string>(new SynonymSet(new[] { "Name" }));
    }

    private static string? WrittenProvider(IProjectList list)
    {
        return list.Settings.GetOptionalValue<string>(CatSynonym.Provider);
    }

    private static List<OutputRow> OutputRows(Project project)
    {
        return project.Outputs.Select(o => new OutputRow(
            NullIfBlank(o.Kind), OutputTarget(o))).ToList();
    }

    /// <summary>
    /// The target of an output:
    /// <list type="bullet">
    /// <item>database: <c><database>: <table></c>, or <c><database>: <procedure></c>
    /// when no table is given;</item>
    /// <item>otherwise the file, or else the path.</item>
    /// </list>
    /// </summary>
    private static string? OutputTarget(OutputDefinition output)
    {
        // Only the exact lowercase kind "database" is formatted as database and target; any other
        // kind falls back to file or path.
        if (output.Kind == OutputDefinition.DatabaseKind)
        {
            // A table takes precedence over a stored procedure; with neither, only the database is
            // shown.
            var target = output.Table ?? output.StoredProcedure;
            return NullIfBlank(target == null ? output.Database : $"{output.Database}: {target}");
        }

        return NullIfBlank(output.File ?? output.Path);
    }

    private static string? NullIfBlank(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// The tests to show: <paramref name="raw"/> includes the templates;
    /// <c>cat run</c>'s selection and tag filter are applied —
    /// <paramref name="filter"/> must be valid (pre-validate with a <see cref="TestsFilter"/>),
    /// the tag lists already cleaned.
    /// </summary>
    public static Selection Select(
        Project project, bool raw, string? filter, string? includeTags, string? excludeTags, ILogger logger
    )
    {
        var testsFilter = new TestsFilter(new TagsConsolidator(), logger);
        testsFilter.SetInputs(new TestsFilterInput(
            FilterTestDefinitionIDs: null,
            TestNameFilter: filter,
            IncludeTags: [includeTags ?? ""],
            ExcludeTags: [excludeTags ?? ""],
            Raw: raw));

        IEnumerable<TestDefinition> candidates = raw
            ? project.Tests.Concat(project.TestTemplates)
            : project.Tests;
        // The filter's output only decides membership; the shown order comes from the project's
        // lists below, not from the order the filter returns.
        var selected = new HashSet<TestDefinition>();
        foreach (var t in testsFilter.FilterTestDefinitions(candidates.ToList()))
        {
            selected.Add(t);
        }

        // Filtered is true as soon as any filter or tag argument was passed, even an empty one,
        // since only null counts as absent.
        return new Selection(
            Raw: raw,
            Filtered: filter != null || includeTags != null || excludeTags != null,
            Total: candidates.Count(),
            Tests: new List<TestDefinition>(project.Tests.Where(selected.Contains)),
            Templates: raw
                ? new List<TestDefinition>(project.TestTemplates.Where(selected.Contains))
                : Array.Empty<TestDefinition>());
    }

    /// <summary>
    /// One summary line per selected test (or template): the raw lines show the
    /// name/expectation/data sources as written; the resolved lines take the
    /// name/expectation/data sources the project computed for them and consolidate the tags.
    /// </summary>
    public static TestListModel TestList(Project project, Selection selection)
    {
        var mode = selection.Raw ? ShowView.Raw : ShowView.Resolved;
        var items = new List<TestListItem>();
        // Each item pairs the definition with its line; the list only needs the line, the detail
        // view uses both.
        items.AddRange(Items(project, selection).Select(x => x.Item2));
        return new TestListModel(
            View: mode,
            Selected: selection.Selected,
            Total: selection.Total,
            Filtered: selection.Filtered,
            Tests: items);
    }

    /// <summary>
    /// The settings of each selected test (or template): resolved mode expands the environment
    /// variables in the values; "as written" mode shows the raw strings only.
    /// </summary>
    public static TestDetailModel TestDetail(Project project, Selection selection)
    {
        var mode = selection.Raw ? ShowView.Raw : ShowView.Resolved;
        var items = new List<TestDetailItem>();
        items.AddRange(Items(project, selection)
            .Select(x => ToDetail(project, selection.Raw, x.Item1, x.Item2)));
        return new TestDetailModel(
            View: mode,
            Selected: selection.Selected,
            Total: selection.Total,
            Filtered: selection.Filtered,
            Tests: items);
    }

    private static IEnumerable<(TestDefinition, TestListItem)> Items(
        Project project, Selection selection
    )
    {
        foreach (var t in selection.Tests)
        {
            // Templates never go through the resolved path; they only exist in raw selections and
            // are always shown as written.
            yield return (t, selection.Raw ? RawItem(t, Test) : ResolvedItem(project, t));
        }

        foreach (var t in selection.Templates)
        {
            yield return (t, RawItem(t, Template));
        }
    }

    /// <summary>
    /// The effective test: the <em>resolved</em> data sources (distinct, named as the project
    /// defines them) and expectation, and the consolidated tags.
    /// </summary>
    private static TestListItem ResolvedItem(Project project, TestDefinition t)
    {
        var dataSources = new List<string>();
        foreach (var name in new[] { t.FirstDataSource, t.SecondDataSource })
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            // A name that matches no defined data source is still shown, as written.
            var shown = DataSourceResolver.Find(project.DataSources, name)?.Name ?? name;
            // Two names that resolve to the same source appear only once, compared with Same
            // rather than ordinal equality.
            if (!dataSources.Any(d => NameMatching.Same(d, shown)))
            {
                dataSources.Add(shown);
            }
        }

        return new TestListItem(
            Kind: Test,
            FullName: t.TestFullName,
            Suite: t.Suite,
            Order: t.Order,
            TestCase: t.TestCase,
            Name: t.Name,
            Expectation: Safe(() => t.Expectation),
            DataSources: dataSources,
            Tags: new TagsConsolidator().GetTags(t.Tags).ToArray());
    }

    /// <summary>
    /// The test as written (nothing resolved): its raw tags, data sources and expectation.
    /// </summary>
    private static TestListItem RawItem(TestDefinition t, string kind)
    {
        var dataSources = new List<string>();
        foreach (var name in new[] { t.FirstDataSourceRaw, t.SecondDataSourceRaw })
        {
            // Raw names are de-duplicated without resolving, so two spellings of one source can
            // both appear.
            if (!string.IsNullOrWhiteSpace(name) && !dataSources.Any(d => NameMatching.Same(d, name)))
            {
                dataSources.Add(name);
            }
        }

        return new TestListItem(
            Kind: kind,
            FullName: t.TestFullNameRaw,
            Suite: t.SuiteRaw,
            Order: NullIfBlank(t.OrderRaw),
            TestCase: t.TestCaseRaw,
            Name: t.NameRaw,
            Expectation: Safe(() => t.ExpectationRaw),
            DataSources: dataSources,
            Tags: new TagsConsolidator().GetTags([t.TagsRaw]).ToArray());
    }

    private static TestDetailItem ToDetail(
        Project project, bool raw, TestDefinition t, TestListItem item
    )
    {
        var settings = new OrderedDictionary<string, string>();
        foreach (var kvp in t.Settings)
        {
            // Settings whose value is null, DBNull or blank after trimming are left out of the
            // detail rows entirely.
            var shown = PropertyValue(kvp.Value, expand: !raw);
            if (shown != null)
            {
                settings[kvp.Key] = shown;
            }
        }

        // resolved: the generating template's name (the test holds only its ID)
        string? templateName = null;
        // Only resolved tests carry a template ID link; in raw mode the template name stays null.
        if (!raw && t.TestTemplateID.HasValue)
        {
            // If the referenced template is not in the project, the name stays null rather than
            // failing.
            templateName = project.TestTemplates
                .FirstOrDefault(tt => tt.TestDefinitionID == t.TestTemplateID)?.TestFullName;
        }

        return new TestDetailItem(
            item.Kind, item.FullName, item.Suite, item.Order, item.TestCase,
            item.Name, item.Expectation, item.DataSources, item.Tags, templateName, settings);
    }

    /// <summary>
    /// A settings value as a detail row: null → not shown; in <paramref name="expand"/> mode
    /// strings have their environment variables expanded; leading and trailing blank lines are
    /// dropped, and a single line has its tabs replaced by blanks. Null when the result is empty.
    /// </summary>
    [SuppressMessage("ReSharper", "NullableWarningSuppressionIsUsed")]
    [SuppressMessage("Blocker Bug", "S2259:Null pointers should not be dereferenced")]
    internal static string? PropertyValue(object? value, bool expand)
    {
        // DBNull is treated like null, so database-sourced settings with no value produce no
        // detail row.
        if (value == null || value is DBNull)
        {
            return null;
        }

        // Non-string values are formatted with the invariant culture, so numbers and dates look
        // the same on every machine; only strings are expanded, and only in resolved mode.
        var text = value is not string s
            ? Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""
            : expand
                ? Environment.ExpandEnvironmentVariables(s)
                : s;
        // A value that is blank after expansion is dropped, so an environment variable that
        // expands to nothing hides the row entirely.
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // All three line-ending styles split the same way, so text from any platform yields the
        // same lines; the result is re-joined with a bare newline.
        var lines = Regex.Split(text, @"\r\n|\n|\r").ToList();
        while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines[0]))
        {
            lines.RemoveAt(0);
        }

        while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines[^1]))
        {
            lines.RemoveAt(lines.Count - 1);
        }

        // Only a single remaining line has its tabs turned into blanks; multi-line values keep
        // their tabs, so indented blocks stay as written. For example, "\n\ta\tb\n" becomes " a
        // b".
        return lines.Count == 1 ? lines[0].Replace('\t', ' ') : String.Join("\n", lines);
    }

    /// <summary>
    /// Reading an expectation can throw, for example when it cannot be resolved; the item then
    /// shows no expectation instead of failing the whole listing.
    /// </summary>
    private static string? Safe(Func<string> read)
    {
        try
        {
            return read();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>The outcome of the <c>show</c> selection.</summary>
    public sealed record Selection(
        bool Raw,
        bool Filtered,
        int Total,
        IReadOnlyList<TestDefinition> Tests,
        IReadOnlyList<TestDefinition> Templates
    )
    {
        /// <summary>Everything selected: tests and templates.</summary>
        public IEnumerable<TestDefinition> All => Tests.Concat(Templates);

        /// <summary>The number selected: tests and templates.</summary>
        public int Selected => Tests.Count + Templates.Count;
    }
}
