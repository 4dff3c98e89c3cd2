using System;
using Spectre.Console;

namespace catcli.Commands;

/// <summary>
/// The progress bars the commands draw while the core opens a project or runs tests.
/// </summary>
internal static class ProgressBars
{
    /// <summary>
    /// Draws the bars and runs <paramref name="work"/> inside them, handing it their context.
    /// </summary>
    public static void Start(Action<ProgressContext> work)
    {
        AnsiConsole.Progress()
            .AutoRefresh(true)
            .AutoClear(false)
            .HideCompleted(false)
            .Columns(
            [
                new TaskDescriptionColumn { Alignment = Justify.Left },
                new ProgressBarColumn(),
                new PercentageColumn(),
                new ElapsedTimeColumn(),
                new SpinnerColumn()
            ])
            .Start(work);
    }
}
