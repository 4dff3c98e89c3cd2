/*
 * Builds SetRowCount Settings from a settings Row. It resolves the first data source by name,
 * reads the required query and expected row count, rejects any second data source, and reads an
 * optional timeout. Any failure surfaces as an Exception with a readable message, not as a failed
 * test.
 */
using OBVATO.Cat.Core.Expectations.Utils;
using OBVATO.Cat.Core.Projects;
using OBVATO.Cat.Core.Providers;
using OBVATO.Cat.Core.Utils.Synonyms;

namespace OBVATO.Cat.Core.Expectations.SetRowCount;

public class Parser : ExpectationSettingsParser
{
    public Parser(Row settings, IEnumerable<DataSourceDefinition> dataSources) : base(settings, dataSources)
    {
    }
    
    protected override ExpectationSettings ParseProtected()
    {
        var dataSource = Settings.GetRequiredValue<string>(CatSynonym.FirstDataSource, true);
        // An unknown name throws, and the message lists every defined data source name, each in
        // single quotes and separated by commas.
        var matchingFirstDataSource = DataSourceResolver.Find(DataSources, dataSource) ?? throw new Exception($"The first data source does not exist! Provided name: '{dataSource}'. \nYou only have these data sources defined: {string.Join(", ", DataSourceResolver.KnownNames(DataSources).Select(name => $"'{name}'"))}");
        
        var query = Settings.GetRequiredValue<string>(CatSynonym.FirstQuery, true);       
        var secondQuerySynonyms = CatSynonym.SecondQuery.AllForms;
        var expectedRowCountSynonyms = new SynonymSet("Expected Row Count",
                "Expected RowCount")
            .AllForms;

        // The two synonym lists are merged into one array: second-query forms first, then the
        // expected-row-count forms starting at the offset of the first list's length. A value
        // given under a second-query key is therefore read as the expected row count.
        var synonyms = new string[secondQuerySynonyms.Length + expectedRowCountSynonyms.Length];
        secondQuerySynonyms.CopyTo(synonyms, 0);
        expectedRowCountSynonyms.CopyTo(synonyms, secondQuerySynonyms.Length);
        var expectedRowCount = Settings.GetRequiredValue<long>(new SynonymSet(synonyms), true);
        
        var secondDataSource = Settings.GetOptionalValue<string?>(CatSynonym.SecondDataSource, null, true);

        // Whitespace-only values count as not provided. Any other value makes parsing fail,
        // because this expectation uses a single query.
        if (!string.IsNullOrWhiteSpace(secondDataSource))
        {
            throw new Exception("The expectation for this test is 'SetRowCount'. This expectation does NOT work with 'SecondDataSource', but it was provided: " + secondDataSource);
        }
        
        // A missing timeout becomes 0.
        int timeout = Settings.GetOptionalValue(CatSynonym.Timeout, 0, true);
        return new Settings(matchingFirstDataSource, expectedRowCount, query) { TimeoutInSeconds = timeout };
    }
}
