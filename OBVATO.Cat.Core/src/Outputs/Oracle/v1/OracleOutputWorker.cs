using OBVATO.Cat.Core.Expectations;
using OBVATO.Cat.Core.Outputs.Utils;
using Oracle.ManagedDataAccess.Client;
using Serilog;

namespace OBVATO.Cat.Core.Outputs.Oracle.v1;

/// <summary>
/// Output worker for Oracle database
/// </summary>
/// <param name="threadNumber">thread number</param>
/// <param name="dataSourceName">data source name</param>
/// <param name="projectName">project name</param>
/// <param name="mappings">database columns -> cat test result property mappings</param>
/// <param name="logger">logger</param>
public class OracleOutputWorker(int threadNumber, string dataSourceName, string? projectName, IEnumerable<DatabaseColumnMapping> mappings, ILogger logger) : OutputWorker(threadNumber, dataSourceName)
{
    public string? ProjectName { get; } = projectName;

    /// <summary>
    /// Command and Connection must be prepared beforehand. Each mapping must have a parameter
    /// already on the command, or the indexer throws.
    /// </summary>
    internal override void SaveResult(TestOutput testOutput)
    {
        logger.Debug("Going to save result to ORACLE server database.");

        var command = (OracleCommand)(Command ?? throw new Exception("Command for saving output is not prepared."));

        // The connection is assigned only when the command has none yet. An existing connection on
        // the command is kept.
        command.Connection ??= (OracleConnection)(Connection ?? throw new Exception("Connection for saving output is not set."));

        foreach (var mapping in mappings)
        {
            object? value = GetValueFromTestOutput(testOutput, mapping.CatName, ProjectName);

            // Spaces are stripped so the key matches the parameter name. For example, "FULL NAME"
            // becomes "FULLNAME".
            string parameterName = mapping.TargetColumnOrParameter.Name.Replace(" ", ""); //spaces are removed from name

            command.Parameters[parameterName].Value = value;
        }

        command.ExecuteNonQuery();
    }
}
