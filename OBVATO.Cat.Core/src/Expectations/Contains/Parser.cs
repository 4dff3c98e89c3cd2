/*
 * Parses a "contains" test row into Contains Settings. It reuses the base sets-comparison parsing,
 * then decides which query is the superset from the expectation name. The first query is the
 * superset unless the name matches "Second Contains First". Every base value is copied unchanged
 * into the new object.
 */
using System;
using System.Collections.Generic;

using Serilog;

using OBVATO.Cat.Core.Projects;
using OBVATO.Cat.Core.Providers;
using OBVATO.Cat.Core.Utils.Synonyms;
using OBVATO.Cat.Core.Expectations.Utils.SetsComparison;
using OBVATO.Cat.Core.Exceptions;

namespace OBVATO.Cat.Core.Expectations.Contains;

public class Parser(Row settings, IEnumerable<DataSourceDefinition> dataSources, ILogger logger) : SetsComparisonSettingsParser(settings, dataSources, logger)
{
    protected override SetComparisonSettings ParseProtected()
    {
        logger.Debug("Parsing settings for Contains expectation.");

        var settings = base.ParseProtected();

        var superSetQuerySide = QuerySide.First; // Default.
        
        var superSetArgumentQuerySideSynonyms = new SynonymSet("Second Contains First");

        // The expectation name is required here, so a row without it fails parsing rather than
        // falling back to the default side.
        var expectation = Settings.GetRequiredValue<string>(new SynonymSet(nameof(CatSynonym.Expectation)));

        // Only a synonym of "Second Contains First" switches the side; any other name leaves First
        // as the superset.
        if (superSetArgumentQuerySideSynonyms.Contains(expectation))
        {
            superSetQuerySide = QuerySide.Second;
        }

        logger.Debug("The superset query side is: {side}", superSetQuerySide.ToString());

        // SuperSetQuerySide is a required member, so it must appear in this initializer for the
        // object to compile.
        return new Settings()
        {
            FirstDataSource = settings.FirstDataSource,

            FirstQuery = settings.FirstQuery,

            SecondDataSource = settings.SecondDataSource,

            SecondQuery = settings.SecondQuery,

            ValueComparatorSettings = settings.ValueComparatorSettings,

            SuperSetQuerySide = superSetQuerySide,

            Key = settings.Key,

            SortData = settings.SortData,            

            MaximumErrorsLogged = settings.MaximumErrorsLogged,

            MaximumSampleColumnLength = settings.MaximumSampleColumnLength,

            TimeoutInSeconds = settings.TimeoutInSeconds
        };
    }    
}
