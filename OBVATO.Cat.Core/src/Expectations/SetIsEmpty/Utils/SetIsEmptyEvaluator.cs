using System;
using System.Linq;
using Serilog;
using OBVATO.Cat.Core.Projects;
using OBVATO.Cat.Core.Providers;
using OBVATO.Cat.Core.Utils;

namespace OBVATO.Cat.Core.Expectations.SetIsEmpty.Utils;

/// <summary>
/// Reads a provider's rows, treating every row as an error for an emptiness check. It keeps up to a
/// limit of rows for display and can stream every row read to the output-details database. It stops
/// at the limit unless it is asked to scan everything.
/// </summary>
public class SetIsEmptyEvaluator(IOutputDetailsConnectionProvider outputDetailsConnectionProvider, ILogger logger)
{
    IOutputDetailsConnectionProvider outputDetailsConnectionProvider = outputDetailsConnectionProvider;
    ILogger logger = logger;

    /// <summary>
    /// Created only when output details are requested and a connection string exists; otherwise no
    /// details are written.
    /// </summary>
    SetIsEmptyBulkInserter? bulkInserter;

    public SetIsEmptyResult Evaluate(Provider provider, int stopEvaluationAfterErrorCount, bool scanAll, bool outputDetails)
    {
        if (outputDetails)
        {
            var connectionString = outputDetailsConnectionProvider.GetConnectionString();

            // A missing connection string gives a warning, not an error, and evaluation continues
            // without writing details.
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                logger.Warning("Output details is set to true, but there is no output to SQL server database defined.");
            }
            else
            {
                bulkInserter = new SetIsEmptyBulkInserter(connectionString, provider.Columns.Select(c => c.ColumnName).ToArray());
            }
        }

        // The inserter and its connection are released however the evaluation ends.
        using var inserter = bulkInserter;
        var result = new SetIsEmptyResult() { SetIsEmpty = true };

        // Any row read means the set is not empty and is counted as an error.
        while (provider.Read())
        {
            result.SetIsEmpty = false;
            result.NumberOfErrorsFound++;

            // Every row read goes to the inserter, not only the rows kept for the message.
            bulkInserter?.InsertRow(provider.CurrentData ?? throw new Exception("No actual row"));

            // At most stopEvaluationAfterErrorCount rows are kept for display.
            if (result.ErroneousRows.Count < stopEvaluationAfterErrorCount)
            {
                result.ErroneousRows.Add(provider.CurrentData ?? throw new Exception("No actual row"));
            }

            // For example, with a limit of 1 and scanAll false, reading stops after the first row,
            // and ScannedEntireSet then depends on whether the provider reports no more rows.
            if (result.NumberOfErrorsFound == stopEvaluationAfterErrorCount && !scanAll)
            {
                break;
            }
        }

        // Sends rows still buffered below the 1000-row batch size.
        bulkInserter?.Flush();

        result.ScannedEntireSet = provider.IsOutOfRows;

        return result;
    }
}
