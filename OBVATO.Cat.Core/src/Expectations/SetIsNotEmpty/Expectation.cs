/*
 * Runs a "set is not empty" check. It copies the data source settings, query and timeout into a
 * Row, gets a provider for the first-query slot, and passes if the first Read call returns true.
 * RowsRead is stored in a finally block, so the count is still recorded when reading throws.
 */
using OBVATO.Cat.Core.Executors;
using OBVATO.Cat.Core.Providers;
using Serilog;

namespace OBVATO.Cat.Core.Expectations.SetIsNotEmpty;

public class Expectation(ExpectationSettings testSettings, IProviderFactory providerFactory, string context,
        ILogger logger, IConnectionManager? connectionManager = null)
    : OBVATO.Cat.Core.Expectations.Expectation(testSettings, providerFactory, context, logger, connectionManager)
{
    /// <summary>
    /// Throws a bare Exception when the base settings are not SetIsNotEmpty Settings.
    /// </summary>
    private Settings SetIsNotEmptySettings => ExpectationSettings as Settings ?? throw new Exception();

    public override void Execute()
    {
        var row = new Row(Context);

        foreach (var setting in SetIsNotEmptySettings.DataSource.Settings)
        {
            row.Add(setting.Key, setting.Value);
        }

        row.Add("Query", SetIsNotEmptySettings.Query);
        row.Add("Timeout", SetIsNotEmptySettings.TimeoutInSeconds);

        var provider = ProviderFactory.GetProvider(SetIsNotEmptySettings.DataSource.ProviderTypeAndVersion, Context, row, 
                SetIsNotEmptySettings.DataSource.Name, 
                base.connectionManager, ConnectionSlot.FirstQuery, null);
        
        // The factory receives null in place of the providers list, and the provider is added to
        // the list here.
        providers.Add(provider);
        
        try
        {
            // Only one Read is needed. A single returned row is enough to pass, and the rest of
            // the result is never read.
            var success = provider.Read();

            if (success == false)
            {
                TestResult = TestResult.Failed;
                Message = $"At least one row was expected but the query didn't return any results.";
            }
            else
            {
                TestResult = TestResult.Passed;
            }
        }
        finally
        {
            FirstRowsRead = provider.RowsRead;
        }        
    }
}
