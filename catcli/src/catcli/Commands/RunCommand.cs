using System;
using System.Collections.Generic;
using System.Linq;
using Spectre.Console;
using OBVATO.Cat.Core.Expectations;
using OBVATO.Cat.Core.Events.Messages;
using OBVATO.Cat.Core.Executors;
using OBVATO.Cat.Core.Instance.Limitations;
using OBVATO.Cat.Core.Utils.Formatting;
using OBVATO.Cat.Clients.CatCli;
using OBVATO.Cat.Clients.CatCli.Options;
using OBVATO.Cat.Clients.CatCli.Output;
using OBVATO.Cat.Core;
using OBVATO.Cat.Core.Auth;
using OBVATO.Cat.Core.Exceptions;

namespace catcli.Commands;

public class RunCommand
{
    private RunOptions options;
    private readonly List<ConsoleTask> progressTasks;

    /// <summary>
    /// The exit code of a run that had failures or no tests, in any exit code mode but run.
    /// </summary>
    internal const int FailuresExitCode = 10;

    public RunCommand(RunOptions options)
    {
        this.options = options;
        progressTasks = [];
    }

    /// <summary>
    /// Opens the project, runs the selected tests and prints their summary. Returns the gate's
    /// code when the project is not opened, 7 when the plan refuses the run, otherwise
    /// <see cref="ResultsExitCode"/>.
    /// </summary>
    public int Invoke()
    {
        try
        {
            string projectPath = options.ProjectFile ?? Environment.CurrentDirectory;
            // Bars are drawn only on a console, so piped output holds only the test lines.
            bool progress = options.ShowProgress && !Console.IsOutputRedirected;

            int gateExitCode = 0;
            WithProgress(progress, () => gateExitCode = OBVATO.Cat.Clients.CatCli.Program.OpenProject(
                projectPath, options.LoggingLevel, progress, ProcessProgressMessage, options.Quiet, true));
            if (gateExitCode != 0)
            {
                return gateExitCode;
            }

            var session = OBVATO.Cat.Clients.CatCli.Program.CatSession;
            if (session?.Project == null)
            {
                throw new Exception("Failed to open project.");
            }

            // Each finished test prints one line through TestFinished.
            OBVATO.Cat.Clients.CatCli.Program.CatCoreHost!.TestFinished += TestFinished;

            TestExecutionSummary? summary = null;
            try
            {
                WithProgress(progress, () => summary = session.ExecuteTests(
                    null, options.FilterTestName, options.IncludeTags, options.ExcludeTags, options.NoOutputs));
            }
            catch (Exception ex) when (RefusalExitCode(ex) is int refusalExitCode)
            {
                Console.Error.WriteLine(ex.Message);
                return refusalExitCode;
            }

            Console.WriteLine();
            Console.WriteLine(summary!.GetShortSummary());
            WriteChecksLines(summary, session.CurrentLimitations);

            return ResultsExitCode(options.ExitCode, summary);
        }
        finally
        {
            (OBVATO.Cat.Clients.CatCli.Program.CatSession as IDisposable)?.Dispose();
            OBVATO.Cat.Clients.CatCli.Program.CatSession = null;
            OBVATO.Cat.Clients.CatCli.Program.CatCoreHost?.Dispose();
            OBVATO.Cat.Clients.CatCli.Program.CatCoreHost = null;
        }
    }

    /// <summary>
    /// Runs <paramref name="work"/> inside progress bars when <paramref name="progress"/> is set,
    /// with <see cref="progressContext"/> set before it starts; otherwise runs it as it is.
    /// </summary>
    private void WithProgress(bool progress, Action work)
    {
        if (!progress)
        {
            work();
            return;
        }

        ProgressBars.Start(ctx =>
        {
            progressContext = ctx;
            work();
        });
    }

    /// <summary>
    /// The exit code of a run: in any mode but run, failures or an empty run exit
    /// <see cref="FailuresExitCode"/>; otherwise 0.
    /// </summary>
    internal static int ResultsExitCode(string exitCodeMode, TestExecutionSummary summary)
    {
        // Mode comparison is case-insensitive. In "run" mode the exit code is always 0.
        if (!exitCodeMode.Equals("run", StringComparison.OrdinalIgnoreCase))
        {
            // An empty run counts as failing: TotalCount 0 gives 10 even without failures.
            if (summary.HasFailures || summary.TotalCount == 0)
            {
                return FailuresExitCode;
            }
            return SysExitCode.Success;
        }
        return SysExitCode.Success;
    }

    private void TestFinished(object? sender, TestFinishedMessage e)
    {
        string resultSymbol = "•";
        switch (e.TestOutput.TestResult)
        {
            case TestResult.Passed:
                resultSymbol.WriteWithColors(ConsoleColor.Green, Console.BackgroundColor);
                break;
            case TestResult.Failed:
                resultSymbol.WriteWithColors(ConsoleColor.Red, Console.BackgroundColor);
                break;
            case TestResult.Skipped:
                resultSymbol.WriteWithColors(ConsoleColor.DarkRed, Console.BackgroundColor);
                break;
            default:
                resultSymbol.WriteWithColors(ConsoleColor.Yellow, Console.BackgroundColor);
                break;
        }

        Console.WriteLine($" {e.TestOutput.Duration} - {e.TestOutput.TestDefinition?.TestFullName} finished with result {e.TestOutput.TestResult?.ToString()}");
    }

    /// <summary>
    /// Exit code 7 for work refused by the plan limit or because checks are unavailable; otherwise null.
    /// </summary>
    internal static int? RefusalExitCode(Exception ex)
        => ex is PlanLimitExceededException or ChecksUnavailableException ? 7 : null;

    /// <summary>
    /// The checks-per-day lines of a run's summary: the status line, plus the limit-reached line
    /// when checks were not granted. Empty when the plan has no daily check limit or the run
    /// counted no checks.
    /// </summary>
    internal static IReadOnlyList<string> ChecksLines(TestExecutionSummary summary, Limitation limitation)
    {
        // Both a daily limit and counted checks are needed for any line to appear.
        if (!limitation.ChecksPerDay.HasValue || summary.Checks is not { } checks)
        {
            return [];
        }
        var lines = new List<string> { limitation.ChecksStatusLine(checks) };
        // The limit-reached line is added only when at least one check was refused.
        if (summary.ChecksNotGranted > 0)
        {
            lines.Add(limitation.ChecksLimitReachedSummary(checks.Limit, summary.ChecksNotGranted, checks.ResetsAt));
        }
        return lines;
    }

    internal static void WriteChecksLines(TestExecutionSummary summary, Limitation limitation)
    {
        var lines = ChecksLines(summary, limitation);
        foreach (string line in lines)
        {
            Console.WriteLine(line);
        }
        // The blank separator line is printed only after checks lines.
        if (lines.Count > 0)
        {
            Console.WriteLine();
        }
    }

    private void ProcessProgressMessage(object? sender, ProgressMessage e)
    {
        ProgressBars.Report(progressContext, progressTasks, e);
    }

    private ProgressContext? progressContext;
}
