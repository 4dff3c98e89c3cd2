/*
 * Parses a SetIsNotEmpty test row into a data source, a query and a timeout. An unknown data
 * source name, or any non-blank second data source or second query, throws.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using OBVATO.Cat.Core.Projects;
using OBVATO.Cat.Core.Providers;
using OBVATO.Cat.Core.Utils.Synonyms;
using OBVATO.Cat.Core.Expectations.Utils;

namespace OBVATO.Cat.Core.Expectations.SetIsNotEmpty;

public class Parser(Row settings, IEnumerable<DataSourceDefinition> dataSources) : ExpectationSettingsParser(settings, dataSources)
{
    protected override ExpectationSettings ParseProtected()
    {
        var firstDsName = Settings.GetRequiredValue<string>(CatSynonym.FirstDataSource);

        var firstDs = DataSourceResolver.Find(DataSources, firstDsName);

        // The error lists every defined data source name, quoted, to help correct the name.
        if (firstDs is null)
        {
            throw new Exception($"The first data source does not exist! Provided name: '{firstDsName}'. You only have these data sources defined: {string.Join(", ", DataSourceResolver.KnownNames(DataSources).Select(name => $"'{name}'"))}");
        }

        var firstQuery = Settings.GetRequiredValue<string>(CatSynonym.FirstQuery);

        // A blank or missing second data source is allowed; only non-whitespace text is rejected.
        var secondDs = Settings.GetOptionalValue<string?>(CatSynonym.SecondDataSource, null);

        if (! string.IsNullOrWhiteSpace(secondDs))
        {
            throw new Exception($"The expectation for this test is '{nameof(SetIsNotEmpty)}'. This expectation does NOT work with '{nameof(CatSynonym.SecondDataSource)}', but it was provided: {secondDs}");
        }
        
        // The second query follows the same rule as the second data source.
        var secondQuery = Settings.GetOptionalValue<string?>(CatSynonym.SecondQuery, null);

        if (! string.IsNullOrWhiteSpace(secondQuery))
        {
            throw new Exception($"The expectation for this test is '{nameof(SetIsNotEmpty)}'. This expectation does NOT work with '{nameof(CatSynonym.SecondQuery)}', but it was provided: {secondQuery}");
        }
        
        // The timeout defaults to 0 when the row does not set it.
        var timeout = Settings.GetOptionalValue(CatSynonym.Timeout, 0);                
        
        return new Settings(firstDs, firstQuery) { TimeoutInSeconds = timeout };
    }
}
