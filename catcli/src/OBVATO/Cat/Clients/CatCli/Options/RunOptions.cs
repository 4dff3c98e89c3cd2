/*
 * Declares the options of the run verb, which the CommandLine parser binds from the arguments into
 * a RunOptions instance. Tests are selected by three independent strings: the name pattern and the
 * include and exclude tag lists. The flags and ExitCode shape the output and the process result.
 */
using CommandLine;

namespace OBVATO.Cat.Clients.CatCli.Options;

[Verb("run", HelpText = "Runs tests in a specified CAT project file.")]
public class RunOptions
{
  [Option('p', "project", Required = false, HelpText = "Path to a project file or folder with one project file.")]
  public string? ProjectFile { get; set; }

  [Option('g', "progress", Required = false, HelpText = "Show progress of the command?")]
  public bool ShowProgress { get; set; }

  [Option('f', "filter", Required = false, HelpText = "Run only tests whose full name matches the pattern. '*' stands for any text, '?' for one character; case does not matter and the square brackets of the full name are ignored, so 'Sales.*' selects a suite and '*orders*' every test with orders in its name.")]
  public string? FilterTestName { get; set; }

  [Option('i', "includeTags", Required = false, HelpText = "Run only tests with only one of specified tags.")]
  public string? IncludeTags { get; set; }

  [Option('e', "excludeTags", Required = false, HelpText = "Run only tests that do not have any of specified tags.")]
  public string? ExcludeTags { get; set; }

  [Option('n', "noOutputs", Required = false, HelpText = "Skips generation of all outputs (except for standard output to console).")]
  public bool NoOutputs { get; set; }

  /// <summary>
  /// LoggingLevel is kept as text and starts as None when -l is absent.
  /// </summary>
  [Option('l', "loggingLevel", Required = false, HelpText = "How much logging you want to see. Default is 'information'. Set to 'none' to hide log messages.")]
  public string LoggingLevel { get; set; } = "None";

  [Option('q', "quiet", Required = false, HelpText = "Suppress the offline-authorisation warning (auth and plan errors are never suppressed).")]
  public bool Quiet { get; set; }

  /// <summary>
  /// Any text is accepted here, because no attribute restricts the value to failures or run; it
  /// falls back to failures when the option is omitted.
  /// </summary>
  [Option("exitCode", Required = false, HelpText = "What the exit code reports. 'failures' (default): 10 unless every selected test passed; Failed, Error and Inconclusive all count, and so does an empty selection. 'run': 0 whenever the run completed, whatever the test results.")]
  public string ExitCode { get; set; } = "failures";
}
