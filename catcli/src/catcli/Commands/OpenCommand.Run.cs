using System;
using Spectre.Console;
using OBVATO.Cat.Core.Executors;

namespace catcli.Commands;

public partial class OpenCommand
{
    /// <summary>
    /// Runs every test of the open project as <c>catcli run</c> does and prints the summary; ExecuteTests
    /// keeps it on the session as <c>LatestRunSummary</c> for <c>result</c>. A run the plan refuses is
    /// reported and the prompt continues.
    /// </summary>
    private void Run()
    {
        var session = OBVATO.Cat.Clients.CatCli.Program.CatSession ?? throw new Exception("Failed to open project.");
        if (session.Project == null)
        {
            throw new Exception("Failed to open project.");
        }

        TestExecutionSummary? summary = null;
        try
        {
            ProgressBars.Start(ctx =>
            {
                progressContext = ctx;
                summary = session.ExecuteTests(null, null, (string?)null, null, false);
            });
        }
        catch (Exception ex) when (RunCommand.RefusalExitCode(ex) is not null)
        {
            AnsiConsole.MarkupLine($"[red]{ex.Message.EscapeMarkup()}[/]");
            return;
        }

        Console.WriteLine();
        Console.WriteLine(summary!.GetShortSummary());
        RunCommand.WriteChecksLines(summary, session.CurrentLimitations);
    }
}
