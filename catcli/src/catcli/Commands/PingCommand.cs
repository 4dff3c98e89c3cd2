/*
 * Checks whether a project's data sources can be reached, either one named source or all of them,
 * and reports each result as a row. Output is a padded console listing or CSV. Without an explicit
 * format, CSV is chosen when standard output is redirected. Results are collected as they are
 * shown and then turned into the exit code. Once past the format check, the finally block disposes
 * and clears the session and host that Program.OpenProject stores statically, on every path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Spectre.Console;
using OBVATO.Cat.Clients.CatCli;
using OBVATO.Cat.Clients.CatCli.Options;
using OBVATO.Cat.Clients.CatCli.Output;
using OBVATO.Cat.Core;
using OBVATO.Cat.Core.Providers;
using OBVATO.Cat.Core.Projects;

namespace catcli.Commands;

/// <summary>
/// `catcli ping` — test a project's data sources without running any test.
/// </summary>
public class PingCommand
{
    public PingOptions Options { get; set; }

    public PingCommand(PingOptions options)
    {
        Options = options;
    }

    /// <summary>
    /// Exit code of a ping that found one or more unreachable data sources.
    /// </summary>
    public const int FailedExitCode = 12;

    public int Invoke()
    {
        // Format matching ignores case and surrounding spaces, so " CSV " selects csv. An unknown
        // value exits with 1 before any project is opened.
        string? formatRaw = Options.Format?.Trim().ToLowerInvariant();
        string outputFormat;
        if (string.IsNullOrEmpty(formatRaw))
        {
            outputFormat = Console.IsOutputRedirected ? "csv" : "table";
        }
        else if (formatRaw is "table" or "csv")
        {
            outputFormat = formatRaw;
        }
        else
        {
            Console.Error.WriteLine($"Unknown format '{Options.Format}'. Use table or csv.");
            return 1;
        }

        try
        {
            int gateExitCode = Program.OpenProject(Options.ProjectFile ?? Environment.CurrentDirectory, Options.LoggingLevel, false, null, Options.Quiet, true);
            if (gateExitCode != 0)
            {
                return gateExitCode;
            }

            var session = OBVATO.Cat.Clients.CatCli.Program.CatSession ?? throw new Exception("Failed to open project.");
            var project = session.Project ?? throw new Exception("Failed to open project.");

            // Column widths come from the longest raw name and provider text. DefaultIfEmpty(0)
            // keeps Max from throwing when the project has no data sources.
            int nameWidth = project.DataSources.Select(d => (d.NameRaw ?? "").Length).DefaultIfEmpty(0).Max();
            int providerWidth = project.DataSources.Select(d => (d.ProviderTypeAndVersionRaw ?? "").Length).DefaultIfEmpty(0).Max();

            bool csv = outputFormat == "csv";
            bool headerWritten = false;
            var results = new List<DataSourceTestResult>();

            // Records each result for the exit code and prints it at once, rather than after all
            // sources are tested.
            void Show(DataSourceTestResult result)
            {
                results.Add(result);
                if (csv)
                {
                    // The header is written just before the first row, so a ping that produces no
                    // results writes no CSV at all.
                    if (!headerWritten)
                    {
                        CsvResultWriter.WriteRow(["Verdict", "Name", "Provider", "DurationSeconds", "Message"], Console.Out);
                        headerWritten = true;
                    }
                    CsvResultWriter.WriteRow([
                        result.Success ? "OK" : "FAIL",
                        result.Name,
                        result.Provider,
                        Seconds(result.Duration),
                        result.Message
                    ], Console.Out);
                    // Flushing after each row lets whatever reads the pipe see every result as
                    // soon as it is written.
                    Console.Out.Flush();
                    return;
                }

                string verdict = result.Success ? "[green]OK  [/]" : "[red]FAIL[/]";
                // Padding is applied to the plain text before escaping, so markup characters do
                // not shift the columns. Example: names "db" and "warehouse" give nameWidth 9, so
                // "db" is padded with 7 spaces.
                AnsiConsole.MarkupLine($"{verdict}  {Markup.Escape(result.Name.PadRight(nameWidth))}  {Markup.Escape(result.Provider.PadRight(providerWidth))}  {Seconds(result.Duration)} s  {Markup.Escape(result.Message)}");
            }

            // A non-empty DataSource option tests only that source, and an exception from it is
            // printed and exits with 1. When all sources are tested, exceptions are not caught
            // here and propagate after the finally block runs.
            if (Options.DataSource is { Length: > 0 } dataSourceName)
            {
                DataSourceTestResult result;
                try
                {
                    result = session.TestDataSource(dataSourceName);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Error: " + ex.Message);
                    return 1;
                }
                Show(result);
            }
            else
            {
                foreach (DataSourceDefinition dataSource in project.DataSources)
                {
                    Show(session.TestDataSource(dataSource));
                }
            }

            // All OK gives 0, and any failure gives FailedExitCode, 12. An empty result list also
            // gives 0, because All is true over no items.
            return ResultsExitCode(results);
        }
        finally
        {
            if (OBVATO.Cat.Clients.CatCli.Program.CatSession is IDisposable disposable)
            {
                disposable.Dispose();
            }
            OBVATO.Cat.Clients.CatCli.Program.CatSession = null;
            OBVATO.Cat.Clients.CatCli.Program.CatCoreHost?.Dispose();
            OBVATO.Cat.Clients.CatCli.Program.CatCoreHost = null;
        }
    }

    /// <summary>
    /// The exit code of a ping: <see cref="FailedExitCode"/> when any data source failed, otherwise 0.
    /// </summary>
    internal static int ResultsExitCode(IReadOnlyList<DataSourceTestResult> results)
        => results.All(r => r.Success) ? 0 : FailedExitCode;

    /// <summary>Seconds with one decimal, in the invariant culture.</summary>
    private static string Seconds(TimeSpan duration) => duration.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture);
}
