using System;
using OBVATO.Cat.Core.Events.Messages;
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

    /// <summary>
    /// Shows a progress report on the bar of its message, adding that bar, with the report's
    /// values, on the message's first report.
    /// </summary>
    public static void Report(ProgressContext? context, List<ConsoleTask> tasks, ProgressMessage e)
    {
        if (context is null)
        {
            throw new Exception("Progress context is not set.");
        }

        // Bars are matched by message text, so two progress streams with the same message share
        // one bar.
        var task = tasks.FirstOrDefault(ct => ct.Message == e.Message);
        if (task == null)
        {
            task = new ConsoleTask(context.AddTask(e.Message, true, e.Total), e.Message);
            tasks.Add(task);
        }

        // A 0/0 report is shown as 1/1, a completed bar, instead of a bar with a zero maximum.
        bool nothingToCount = e.Total == 0 && e.Done == 0;
        task.ProgressTask.MaxValue = nothingToCount ? 1 : e.Total;
        task.ProgressTask.Value = nothingToCount ? 1 : e.Done;

        if (e.IsFinished)
        {
            task.ProgressTask.StopTask();
        }
    }
}
