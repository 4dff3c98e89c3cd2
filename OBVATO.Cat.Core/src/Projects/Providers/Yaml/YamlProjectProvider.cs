/*
 * Loads a project from a YAML file. It reads the file as UTF-8, then parses, validates and builds
 * the project, publishing progress messages around the reading and parsing steps. Exceptions from
 * each stage are wrapped in a message that names the stage. ErrorAction decides whether validation
 * errors or a blank file throw. Otherwise errors are only logged and a project is still built, or
 * an empty project is returned for blank text.
 */
using OBVATO.Cat.Core.Utils;
using OBVATO.Cat.Core.Projects.Providers.Yaml;
using OBVATO.Cat.Core.Projects.Validation;
using OBVATO.Cat.Core.Events;
using OBVATO.Cat.Core.Events.Messages;

namespace OBVATO.Cat.Core.Projects.Providers.Yaml;

public class YamlProjectProvider : IProjectProvider
{
    private readonly IProjectFileParser projectFileParser;
    private readonly Serilog.ILogger logger;
    private readonly IProjectPathResolver projectPathResolver;
    private readonly IEventAggregator eventAggregator;

    /// <summary>
    /// Constructs the provider given a project file parser, logger, path resolver, event aggregator.
    /// </summary>
    public YamlProjectProvider(IProjectFileParser projectFileParser,
        Serilog.ILogger logger,
        IProjectPathResolver projectPathResolver,
        IEventAggregator eventAggregator)
    {
        this.projectFileParser = projectFileParser;
        this.logger = logger;
        this.projectPathResolver = projectPathResolver;
        this.eventAggregator = eventAggregator;
    }

    /// <summary>
    /// The parameter must be a string path. Null throws the message below, and a non-string throws
    /// from the cast; neither is wrapped, because both happen outside the try blocks.
    /// </summary>
    public Project? GetProject(object? parameter = null, ErrorAction errorAction = ErrorAction.Stop)
    {
        string projectPath = (string?)parameter ?? throw new Exception("YamlProjectProvider needs file path, but it is null.");
        string yamlText;

        // ── Read file ──────────────────────────────────────────────────────────
        try
        {
            eventAggregator.PublishMessage(new ProgressMessage(this, "Reading project file.", false, 0, 1));
            yamlText = File.ReadAllText(projectPath, System.Text.Encoding.UTF8);
            eventAggregator.PublishMessage(new ProgressMessage(this, "Project file was read.", true, 1, 1));
        }
        catch (Exception readEx)
        {
            // The original exception is kept as the inner exception, and its message is appended.
            throw new Exception("Failed to open the project file. Cannot even read its content. " + readEx.Message, readEx);
        }

        // ── Parse / validate / build ───────────────────────────────────────────
        try
        {
            // Because this call sits inside the try, any exception it raises, including those
            // thrown for ErrorAction.Throw, gains the "Failed to parse" prefix when reached
            // through GetProject.
            return ParseProjectFromText(yamlText, projectPath, errorAction);
        }
        catch (Exception parseEx)
        {
            throw new Exception("Failed to parse the project file. " + parseEx.Message, parseEx);
        }
    }

    /// <summary>
    /// Parses an in-memory YAML string and builds a <see cref="Project"/> from it.
    /// <para>
    /// This is the same parse→validate→build pipeline that <see cref="GetProject"/> runs after reading
    /// the file. Behaviour of <paramref name="errorAction"/> matches <see cref="GetProject"/>.
    /// </para>
    /// </summary>
    public Project? ParseProjectFromText(string projectText, string filePath, ErrorAction errorAction)
    {
        eventAggregator.PublishMessage(new ProgressMessage(this, "Parsing project file YAML.", false, 0, 1));

        // Blank text under any ErrorAction other than Throw, such as the default Stop, returns an
        // empty project instead of an error.
        if (string.IsNullOrWhiteSpace(projectText))
        {
            if (errorAction == ErrorAction.Throw)
                throw new Exception("The project file is empty or contains only whitespace.");

            var emptyProvider = new EmptyProjectProvider(projectPathResolver);
            return emptyProvider.GetProject(filePath, ErrorAction.Stop);
        }

        // The return value is ignored. The results are read afterwards from the parser's
        // properties, which hold the outcome of this call.
        projectFileParser.ParseAndValidate(projectText);

        if (projectFileParser.ParsedProject == null)
            throw new Exception("Failed to parse the project file YAML.");

        // The parser's problem messages are passed to the validator together with the parsed
        // project.
        var parsingResults = ProjectValidator.Validate(projectFileParser.ParsedProject, projectFileParser.ParsingProblems);
        if (parsingResults.Any())
        {
            foreach (var vr in parsingResults)
            {
                if (vr.Severity == Severity.Warning)
                    logger.Warning(vr.Message);
                else
                    logger.Error(vr.Message);
            }

            // Anything that is not a Warning counts as an error. For example, two warnings and one
            // error under Throw produce "Found 2 warnings, 1 errors". Under Stop, the same results
            // are only logged and the build continues.
            int warningsNo = parsingResults.Count(v => v.Severity == Severity.Warning);
            int errorsNo = parsingResults.Count(v => v.Severity != Severity.Warning);
            if (errorsNo > 0 && errorAction == ErrorAction.Throw)
                throw new Exception($"The project file is not valid. Found {warningsNo} warnings, {errorsNo} errors. Consult the log files for details.");
        }

        // The project is built here even when errors were found, as long as ErrorAction is not
        // Throw.
        var project = ProjectBuilder.Build(projectFileParser.ParsedProject, filePath, projectPathResolver);

        eventAggregator.PublishMessage(new ProgressMessage(this, "Parsing project file YAML.", true, 1, 1));

        return project;
    }
}
