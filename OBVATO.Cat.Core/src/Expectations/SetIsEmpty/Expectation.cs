/*
 * Runs a test expecting a query to return no rows. It builds a settings row from the data source's
 * settings plus Query and Timeout, then gets a provider from the factory and registers it with the
 * base expectation. The evaluator reads the rows, and the result sets the error count and the pass
 * or fail result. The formatter builds the message, and the rows read are recorded in a finally
 * block.
 */
using System;
using System.Linq;
using Serilog;
using OBVATO.Cat.Core.Expectations.SetIsEmpty.Utils;
using OBVATO.Cat.Core.Expectations.Utils;

using OBVATO.Cat.Core.Providers;
using OBVATO.Cat.Core.Executors;

namespace OBVATO.Cat.Core.Expectations.SetIsEmpty;

public class Expectation(ExpectationSettings testSettings,
                         IProviderFactory providerFactory,
                         string context,
                         ILogger logger,
                         SetIsEmptyEvaluator setIsEmptyEvaluator,
                         SetIsEmptyMessageFormatter messageFormatter,
                         IConnectionManager? connectionManager = null)
    : Expectations.Expectation(testSettings, providerFactory, context, logger, connectionManager)
{
    SetIsEmptyEvaluator setIsEmptyEvaluator = setIsEmptyEvaluator;
    SetIsEmptyMessageFormatter messageFormatter = messageFormatter;

    /// <summary>
    /// Throws a bare Exception when the settings are not SetIsEmpty Settings.
    /// </summary>
    Settings SetIsEmptySettings => ExpectationSettings as Settings ?? throw new Exception();

    public override void Execute()
    {
        Row row = new(Context);
        
        foreach (var kvp in SetIsEmptySettings.DataSource.Settings)
        {
            row.Add(kvp.Key, kvp.Value);
        }

        // Query and Timeout are added after the data source's own settings.
        row.Add("Query", SetIsEmptySettings.Query);
        row.Add("Timeout", SetIsEmptySettings.TimeoutInSeconds);
        
        var provider = ProviderFactory.GetProvider(SetIsEmptySettings.DataSource.ProviderTypeAndVersion,
                                            Context,
                                            row,
                                            SetIsEmptySettings.DataSource.Name,
                                            connectionManager,
                                            ConnectionSlot.FirstQuery);

        // The provider is added to the base class's providers list before any rows are read.
        this.providers.Add(provider);

        try
        {
            // A MaximumErrorsLogged of 0 becomes 1, so the evaluator keeps at least one row and
            // can stop at the first one found.
            var stopEvaluationAfterErrorCount = SetIsEmptySettings.MaximumErrorsLogged == 0 ? 1 : SetIsEmptySettings.MaximumErrorsLogged;

            // LogNumberOfErrors is passed as the evaluator's scanAll flag, so a full count
            // requires reading every row.
            var result = setIsEmptyEvaluator.Evaluate(provider, stopEvaluationAfterErrorCount, SetIsEmptySettings.LogNumberOfErrors, SetIsEmptySettings.OutputDetails);

            NumberOfErrors = result.NumberOfErrorsFound;
            
            TestResult = result.SetIsEmpty ? TestResult.Passed : TestResult.Failed;
            
            // The formatter gets the unadjusted MaximumErrorsLogged, so a setting of 0 can still
            // hide row data from the message.
            Message = messageFormatter.GetMessage(result, provider.Columns.Select(c => c.ColumnName).ToArray(), SetIsEmptySettings.MaximumErrorsLogged, SetIsEmptySettings.MaximumSampleColumnLength);                       
        }
        finally 
        {
            // Runs even when evaluation throws, so the rows read are recorded either way.
            FirstRowsRead = provider.RowsRead;    
        }
    }
}
