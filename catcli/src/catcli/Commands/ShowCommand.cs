/*
 * Implements the show command: it checks option combinations and the output format, opens the
 * project through Program (optionally under progress bars), prints a summary, test list or test
 * detail as text or JSON, and then disposes the shared session and host. Invoke is the entry
 * point. Print runs only after Program.OpenProject has returned zero and Program.CatSession holds
 * a project. Progress messages reach the bars through ProcessProgressMessage, which reads the
 * context captured inside the ProgressBars.Start callback.
 */
using OBVATO.Cat.Clients.CatCli;
using OBVATO.Cat.Clients.CatCli.Options;
using Spectre.Console;
using OBVATO.Cat.Clients.CatCli.Output;
using System;
using System.Collections.Generic;
using System.Linq;

namespace catcli.Commands;

public class ShowCommand(ShowOptions options)
{
    public ShowOptions Options { get; } = options;

    internal const string TextFormat = "text";
    internal const string JsonFormat = "json";

    // -f, -i and -e only apply with -t (list) or -d (detail).
    internal static string? UsageError(ShowOptions options)
    {
        if ((options.Filter != null || options.IncludeTags != null || options.ExcludeTags != null) &&
            !options.ShowTests && !options.ShowDetail)
        {
            return "-f, -i and -e need -t or -d.";
        }

        // Null means the options are consistent; Invoke treats any non-null string as a usage
        // error and returns exit code 1.
        return null;
    }

    // Returns the output format, or a usage-error message when the requested value is invalid.
    internal static (string? Format, string? Error) ResolveFormat(string? requested)
    {
        // Null, empty or whitespace input falls back to text, and matching ignores case and
        // surrounding spaces, so " JSON " yields json; the error message echoes the raw input.
        string normalized = (requested ?? "").Trim().ToLowerInvariant();
        if (normalized.Length == 0 || normalized == TextFormat)
        {
            return (TextFormat, null);
        }
        if (normalized == JsonFormat)
        {
            return (JsonFormat, null);
        }
        return (null, $"Unknown format '{requested}'. Use text or json.");
    }

    internal int Invoke()
    {
        if (UsageError(Options) is { } usageError)
        {
            Console.Error.WriteLine(usageError);
            return 1;
        }

        // ResolveFormat returns a null format only together with an error message, which is why
        // formatError is read with the null-forgiving operator.
        var (format, formatError) = ResolveFormat(Options.Format);
        if (format == null)
        {
            Console.Error.WriteLine(formatError!);
            return 1;
        }

        try
        {
            string projectPath = Options.ProjectFile ?? Environment.CurrentDirectory;

            bool loggingOff = string.IsNullOrWhiteSpace(Options.LoggingLevel) ||
                Options.LoggingLevel?.ToLower() == "none";
            // Bars appear only when requested, for text output, with logging off (empty,
            // whitespace or "none" in any case) and stdout not redirected.
            bool progress =
                Options.ShowProgress && format == TextFormat && loggingOff && !Console.IsOutputRedirected;
            bool expandTemplates = !Options.Raw;
            int gateExitCode = 0;
            try
            {
                if (!progress)
                {
                    gateExitCode = Program.OpenProject(
                        projectPath,
                        Options.LoggingLevel,
                        false,
                        ProcessProgressMessage,
                        Options.Quiet,
                        expandTemplates);
                }
                else
                {
                    ProgressBars.Start(ctx =>
                    {
                        // The context is stored before OpenProject runs because
                        // ProcessProgressMessage reads it for each progress message raised during
                        // the open.
                        progressContext = ctx;
                        gateExitCode = Program.OpenProject(
                            projectPath,
                            Options.LoggingLevel,
                            true,
                            ProcessProgressMessage,
                            Options.Quiet,
                            expandTemplates);
                    });
                }
            }
            catch (Exception ex)
            {
                // Exceptions thrown while opening become a described error chain with exit code 1,
                // while a nonzero code returned by OpenProject is passed through unchanged below.
                Console.Error.WriteLine(ErrorChain.Describe(ex));
                return 1;
            }

            if (gateExitCode != 0)
            {
                return gateExitCode;
            }

            var session = Program.CatSession;
            if (session?.Project == null)
            {
                // This exception escapes Invoke, but only after the finally block has disposed the
                // session and host.
                throw new Exception("Failed to open project.");
            }


            Print(session.Project, format);
            return SysExitCode.Success;
        }
        finally
        {
            (Program.CatSession as IDisposable)?.Dispose();
            // The session is cleared before the host, and both end up null whether the command
            // succeeded, failed or threw.
            Program.CatSession = null;
            Program.CatCoreHost?.Dispose();
            Program.CatCoreHost = null;
        }
    }

    private void Print(OBVATO.Cat.Core.Projects.Project project, string format)
    {
        bool raw = Options.Raw;
        bool json = format == JsonFormat;
        // JSON uses no palette; the summary and detail text writers receive the console palette,
        // and the list writer takes none.
        var palette = json ? ShowPalette.None : ShowPalette.ForConsole();

        IEnumerable<string> lines;
        string? doc = null;

        if (Options.ShowTests || Options.ShowDetail)
        {
            // The host logger is read here, so this must run before the finally block in Invoke
            // clears the host.
            var selection = ShowModelBuilder.Select(
                project,
                raw,
                Options.Filter,
                Options.IncludeTags,
                Options.ExcludeTags,
                Program.CatCoreHost!.Logger);

            if (Options.ShowDetail)
            {
                var model = ShowModelBuilder.TestDetail(project, selection);
                // In JSON mode lines stay empty and doc holds the whole document; in text mode doc
                // stays null, which sends output through the loop below.
                doc = json ? ShowJsonWriter.Write(model) : null;
                lines = json ? [] : ShowTextWriter.TestDetail(model, palette);
            }
            else
            {
                var model = ShowModelBuilder.TestList(project, selection);
                doc = json ? ShowJsonWriter.Write(model) : null;
                lines = json ? [] : ShowTextWriter.TestList(model);
            }
        }
        else
        {
            var model = ShowModelBuilder.Summary(project, raw);
            doc = json ? ShowJsonWriter.Write(model) : null;
            lines = json ? [] : ShowTextWriter.Summary(model, palette);
        }

        if (doc != null)
        {
            Console.Out.WriteLine(doc);
            return;
        }

        foreach (var line in lines)
        {
            Console.Out.WriteLine(line);
        }
    }

    private ProgressContext? progressContext;
    private readonly List<ConsoleTask> progressTasks = [];
    /// <summary>
    /// Without bars, progressContext stays null and is passed to ProgressBars.Report as is.
    /// </summary>
    private void ProcessProgressMessage(object? sender, OBVATO.Cat.Core.Events.Messages.ProgressMessage e)
    {
        ProgressBars.Report(progressContext, progressTasks, e);
    }
}

internal record ConsoleTask(ProgressTask ProgressTask, string Message);

internal sealed record OutputLine(string Text, bool ToErrorOutput = false);

internal sealed record CommandRendering(IReadOnlyList<OutputLine> Lines, int ExitCode)
{
    /// <summary>
    /// Builds a single line routed to standard error, paired with the given exit code.
    /// </summary>
    internal static CommandRendering Error(string text, int exitCode) =>
        new([new OutputLine(text, true)], exitCode);

    /// <summary>
    /// Lines are written in order, each to standard error or standard output by its flag; ExitCode
    /// is not used here.
    /// </summary>
    internal void Write()
    {
        foreach (var row in Lines)
        {
            if (row.ToErrorOutput)
            {
                Console.Error.WriteLine(row.Text);
            }
            else
            {
                Console.WriteLine(row.Text);
            }
        }
    }
}
