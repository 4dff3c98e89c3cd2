/*
 * Parses a SetIsEmpty test row. It resolves the single data source and query and rejects any
 * second data source or query. It also reads the optional error-logging, detail-output and timeout
 * values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OBVATO.Cat.Core.Utils.Synonyms;
using OBVATO.Cat.Core.Providers;
using OBVATO.Cat.Core.Projects;
using OBVATO.Cat.Core.Expectations.Utils;

namespace OBVATO.Cat.Core.Expectations.SetIsEmpty;

public class Parser(Row settings, IEnumerable<DataSourceDefinition> dataSources) : ExpectationSettingsParser(settings, dataSources)
{
    protected override ExpectationSettings ParseProtected()
    {
        var firstDsName = Settings.GetRequiredValue<string>(CatSynonym.FirstDataSource);

        var firstDs = DataSourceResolver.Find(DataSources, firstDsName);

        // An unknown name fails with a list of all defined data source names, each quoted.
        if (firstDs is null)
        {
            throw new Exception($"The first data source does not exist! Provided name: '{firstDsName}'. \nYou only have these data sources defined: {string.Join(", ", DataSourceResolver.KnownNames(DataSources).Select(name => $"'{name}'"))}");
        }


        var firstQuery = Settings.GetRequiredValue<string>(CatSynonym.FirstQuery);

        // A blank second data source is accepted; only a non-whitespace value is an error.
        var secondDs = Settings.GetOptionalValue<string?>(CatSynonym.SecondDataSource, null);

        if (!string.IsNullOrWhiteSpace(secondDs))
        {
            throw new Exception($"The expectation for this test is '{nameof(SetIsEmpty)}'. This expectation does NOT work with '{nameof(CatSynonym.SecondDataSource)}', but it was provided: {secondDs}");
        }
        
        var secondQuery = Settings.GetOptionalValue<string?>(CatSynonym.SecondQuery, null);

        if (!string.IsNullOrWhiteSpace(secondQuery))
        {
            throw new Exception($"The expectation for this test is '{nameof(SetIsEmpty)}'. This expectation does NOT work with '{nameof(CatSynonym.SecondQuery)}', but it was provided: {secondQuery}");
        }

        // Defaults to 1 logged row when the setting is absent.
        var numberOfErrorsToLog = Settings.GetOptionalValue(CatSynonym.MaximumErrorsLogged, 1);

        // Read under the literal name "Log Number of Errors"; when true, the evaluator scans every
        // row to count them.
        var logNumberOfErrors = Settings.GetOptionalValue(new SynonymSet("Log Number of Errors"), false);  // There is no synonym (yet).

        // When true, every row found is written to the output-details database, if one is
        // configured.
        var outputDetails = Settings.GetOptionalValue(new SynonymSet("Output Details"), false);

        // Defaults to 0 when no timeout is given.
        var timeout = Settings.GetOptionalValue(CatSynonym.Timeout, 0);        
        
        return    new Settings(firstDs,
                               firstQuery,
                               maximumErrorsLogged: numberOfErrorsToLog,
                               logNumberOfErrors: logNumberOfErrors,
                               outputDetails: outputDetails) { TimeoutInSeconds = timeout };
    }
}
