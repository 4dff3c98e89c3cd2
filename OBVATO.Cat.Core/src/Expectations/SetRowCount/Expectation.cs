/*
 * Reads every row the query returns and passes when the total equals ExpectedRowCount. For
 * example, an expected count of 3 against a query returning 5 rows gives Failed with the message
 * "expected 3 did not match the actual row count 5". The provider is built from a Row holding the
 * data source settings, query and timeout. RowsRead is stored in a finally block so it survives a
 * failing read.
 */
using OBVATO.Cat.Core.Executors;
using OBVATO.Cat.Core.Providers;
using Serilog;

namespace OBVATO.Cat.Core.Expectations.SetRowCount;

public class Expectation : OBVATO.Cat.Core.Expectations.Expectation
{
    public Expectation(ExpectationSettings testSettings, IProviderFactory providerFactory, string context, ILogger logger, 
        IConnectionManager? connectionManager = null) : 
        base(testSettings, providerFactory, context, logger, connectionManager)
    {
    }

    private Settings SetRowCountSettings =>  ExpectationSettings as Settings ?? throw new Exception();
    
    public override void Execute()
    {
        var row = new Row(Context);

        foreach (var setting in SetRowCountSettings.DataSource.Settings)
        {
            row.Add(setting.Key, setting.Value);
        }

        row.Add("Query", SetRowCountSettings.Query);
        row.Add("Timeout", SetRowCountSettings.TimeoutInSeconds);
        
        // The providers collection is passed to the factory here instead of being added to it
        // afterwards.
        var provider = ProviderFactory.GetProvider(SetRowCountSettings.DataSource.ProviderTypeAndVersion, Context, row, 
            SetRowCountSettings.DataSource.Name, 
            base.connectionManager, ConnectionSlot.FirstQuery, providers);
        
        try
        {
            // Counted as long to match the type of ExpectedRowCount in the equality check below.
            long count = 0;

            // There is no early exit, so the whole result set is read even once the count has
            // passed the expected value.
            while (provider.Read())
            {
                count++;
            }

            if (count == SetRowCountSettings.ExpectedRowCount)
            {
                TestResult = OBVATO.Cat.Core.Expectations.TestResult.Passed;
                Message = $"The expected row count matched the actual row count: {count}";
            }
            else
            {
                TestResult = OBVATO.Cat.Core.Expectations.TestResult.Failed;
                Message = $"The expected row count {SetRowCountSettings.ExpectedRowCount} did not match the actual row count {count}.";
            }
        }
        finally
        {
            FirstRowsRead = provider.RowsRead;
        }
    }    
}
