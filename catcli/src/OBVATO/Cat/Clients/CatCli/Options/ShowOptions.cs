/*
 * Declares the options of the show verb for the CommandLine parser. The -s, -t and -d switches sit
 * in separate option sets, so the parser rejects a command line that combines two of them. The -f,
 * -i and -e selectors belong to no set and parse alongside any of them. --raw and --format are
 * independent switches, and every option is optional.
 */
using CommandLine;

namespace OBVATO.Cat.Clients.CatCli.Options;

[Verb("show", HelpText = "Shows parsed content of a specified CAT project file.")]
public class ShowOptions
{
  [Option('p', "project", Required = false, HelpText = "Path to a project file or folder with one project file.")]
  public string? ProjectFile { get; set; }

  /// <summary>
  /// Unlike the other verbs, LoggingLevel has no initializer here, so it stays null when -l is
  /// omitted.
  /// </summary>
  [Option('l', "loggingLevel", Required = false, HelpText = "How much logging you want to see. Default is 'none', for troubleshooting is recommended 'information'.")]
  public string? LoggingLevel { get; set; }

  [Option('g', "progress", Required = false, HelpText = "Show progress of the command?")]
  public bool ShowProgress { get; set; }

  /// <summary>
  /// SetName makes each of these three flags exclusive of the other two, and all three stay false
  /// when none is given.
  /// </summary>
  [Option('s', "summary", Required = false, HelpText = "Show the summary of the CAT project. This is what 'show' prints when none of -s, -t and -d is given.", SetName = "Summary")]
  public bool ShowSummary { get; set; }

  [Option('t', "tests", Required = false, HelpText = "List the tests that 'run' with the same -f, -i and -e would run, one full name per line.", SetName = "Tests")]
  public bool ShowTests { get; set; }

  [Option('d', "detail", Required = false, HelpText = "Print every property of the tests that -f, -i and -e select.", SetName = "Detail")]
  public bool ShowDetail { get; set; }

  /// <summary>
  /// Having no SetName, these three selectors are also accepted by the parser with -s or with no
  /// mode flag at all.
  /// </summary>
  [Option('f', "filter", Required = false, HelpText = "List only tests whose full name matches the pattern; needs -t or -d. '*' stands for any text, '?' for one character; case does not matter and the square brackets of the full name are ignored, so 'Sales.*' selects a suite and '*orders*' every test with orders in its name.")]
  public string? Filter { get; set; }

  [Option('i', "includeTags", Required = false, HelpText = "List only tests with only one of specified tags; needs -t or -d.")]
  public string? IncludeTags { get; set; }

  [Option('e', "excludeTags", Required = false, HelpText = "List only tests that do not have any of specified tags; needs -t or -d.")]
  public string? ExcludeTags { get; set; }

  [Option("raw", Required = false, HelpText = "Show the project as written: templates are not expanded, variables are not resolved, no metadata query runs.")]
  public bool Raw { get; set; }

  [Option("format", Required = false, HelpText = "Output form: text (default) or json.")]
  public string? Format { get; set; }

  [Option('q', "quiet", Required = false, HelpText = "Suppress the offline-authorisation warning (auth and plan errors are never suppressed).")]
  public bool Quiet { get; set; }
}
