/*
 * Turns an expectation settings row into SetComparisonSettings for a comparison of two query
 * results. It reads the two required data source names and queries, then the optional error limit,
 * key, sorting and value comparison options with their defaults. After that it resolves the names
 * against the loaded data sources. A bad tolerance mode or an unknown data source stops parsing
 * with a CatException that carries a detailed message and a short user message.
 */
using OBVATO.Cat.Core.Exceptions;
using OBVATO.Cat.Core.Projects;
using OBVATO.Cat.Core.Providers;
using OBVATO.Cat.Core.Utils;
using OBVATO.Cat.Core.Utils.Synonyms;
using Serilog;

namespace OBVATO.Cat.Core.Expectations.Utils.SetsComparison;

public class SetsComparisonSettingsParser : ExpectationSettingsParser
{
    protected readonly ILogger logger;

    public SetsComparisonSettingsParser(
        Row settings, 
        IEnumerable<DataSourceDefinition> dataSources, 
        ILogger logger)
        : base(settings, dataSources)
    {
        this.logger = logger;
    }

    protected override SetComparisonSettings ParseProtected()
    {
        var firstDataSourceName = Settings.GetRequiredValue<string>(CatSynonym.FirstDataSource);
        var firstQuery = Settings.GetRequiredValue<string>(CatSynonym.FirstQuery);
        var secondDataSourceName = Settings.GetRequiredValue<string>(CatSynonym.SecondDataSource);
        var secondQuery = Settings.GetRequiredValue<string>(CatSynonym.SecondQuery);

        // Defaults to 1 error. Values above 50 are logged as a warning and capped, so 80 becomes
        // 50; lower values pass through unchanged.
        var maximumErrorsLogged = Settings.GetOptionalValue(new SynonymSet(new[] { "Maximum Errors Logged", "Maximum Error Count" }), 1);
        if (maximumErrorsLogged > 50)
        {
            logger.Warning("You set MaximumErrorsLogged to {currentSetting}. Maximum is 50, CAT will stop comparison after finding 50 errors.", maximumErrorsLogged);
            maximumErrorsLogged = 50;
        }

        // A missing Key leaves null, and sorting defaults to off.
        var key = Settings.GetOptionalValue<string?>(new SynonymSet(new[] { "Key" }), null);
        var sortData = Settings.GetOptionalValue(new SynonymSet(new[] { "Sort Data", "Sort My Data" }), false);

        var valueComparatorSettings = new ValueComparatorSettings();
        // Without a Culture or Locale setting, values are compared under en-US.
        valueComparatorSettings.Culture = Settings.GetOptionalValue<string?>(new SynonymSet(new[] { "Culture", "Locale" }), null) ?? "en-US";
        valueComparatorSettings.IgnoreCase = Settings.GetOptionalValue(new SynonymSet(new[] { "Ignore Case" }), true);
        valueComparatorSettings.Tolerance = Settings.GetOptionalValue(new SynonymSet(new[] { "Tolerance" }), 0M);
        // The mode is matched case-insensitively against the ToleranceMode names, so "Percent" and
        // "percent" are treated alike; a missing setting means absolute.
        var toleranceModeSetting = Settings.GetOptionalValue<string?>(new SynonymSet(new[] { "Tolerance Mode" }), "absolute") ?? "absolute";
        if (Enum.TryParse(toleranceModeSetting, true, out ToleranceMode toleranceMode))
        {
            valueComparatorSettings.ToleranceMode = toleranceMode;
        }
        else
        {
            // The error lists every ToleranceMode name so the user can correct the setting.
            var supportedOptions = string.Join(", ", Enum.GetNames<ToleranceMode>());
            var message = $"Provided value for tolerance mode is not supported. You provided: {toleranceModeSetting}, supported are: {supportedOptions}";
            var userMessage = "Provided value for tolerance mode is not supported.";
            throw new CatException(message, userMessage);
        }

        // Tolerance mode errors are raised before the data source lookups, so a row with both
        // problems reports the tolerance mode first.
        var firstDataSource = DataSourceResolver.Find(DataSources, firstDataSourceName);
        var secondDataSource = DataSourceResolver.Find(DataSources, secondDataSourceName);
        // Built before the checks so that both not-found messages can list every loaded data
        // source name, each in single quotes.
        var knownNames = string.Join(", ", DataSourceResolver.KnownNames(DataSources).Select(name => $"'{name}'"));
        if (firstDataSource == null)
        {
            var message = $"First data source not found: '{firstDataSourceName}'. " +
                $"You only have these data sources loaded: {knownNames}.";
            var userMessage = "First data source not found.";
            throw new OBVATO.Cat.Core.Exceptions.CatException(message, userMessage);
        }

        if (secondDataSource == null)
        {
            var message = $"Second data source not found: '{secondDataSourceName}'. " +
                $"You only have these data sources loaded: {knownNames}.";
            var userMessage = "Second data source not found.";
            throw new OBVATO.Cat.Core.Exceptions.CatException(message, userMessage);
        }

        var timeout = Settings.GetOptionalValue(CatSynonym.Timeout, 0); // 0 - no timeout

        return new SetComparisonSettings
        {
            FirstDataSource = firstDataSource,
            FirstQuery = firstQuery,
            SecondDataSource = secondDataSource,
            SecondQuery = secondQuery,
            ValueComparatorSettings = valueComparatorSettings,
            MaximumErrorsLogged = maximumErrorsLogged,
            Key = key,
            SortData = sortData,
            TimeoutInSeconds = timeout
        };
    }
}
