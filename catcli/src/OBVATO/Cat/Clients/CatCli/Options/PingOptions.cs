/*
 * Declares the options of the ping verb for the CommandLine parser, which fills a PingOptions
 * instance from the arguments. Every option is optional, so an option that is not given keeps its
 * initializer or stays null.
 */
using CommandLine;

namespace OBVATO.Cat.Clients.CatCli.Options;

[Verb("ping", HelpText = "Tests that the project's data sources answer, without running any test.")]
public class PingOptions
{
    [Option('l', "loggingLevel", Required = false, HelpText = "How much logging you want to see. Default is 'none', for troubleshooting is recommended 'information'.")]
    public string LoggingLevel { get; set; } = "None";

    [Option('p', "project", Required = false, HelpText = "Path to a project file or folder with one project file.")]
    public string? ProjectFile { get; set; }

    [Option('d', "dataSource", Required = false, HelpText = "Name of one data source to test. Omit to test all of them.")]
    public string? DataSource { get; set; }

    [Option('q', "quiet", Required = false, HelpText = "Suppress the offline-authorisation warning (auth and plan errors are never suppressed).")]
    public bool Quiet { get; set; }

    /// <summary>
    /// With no initializer, Format stays null when --format is absent; it is free text and is not
    /// limited to table or csv here.
    /// </summary>
    [Option("format", Required = false, HelpText = "Output form: table (default at a terminal) or csv (default when the output is redirected).")]
    public string? Format { get; set; }
}
