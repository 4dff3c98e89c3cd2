/*
 * Builds a copy of a settings row in which every non-null value is passed through the system's
 * environment-variable expansion, then logs how many values changed at a level the caller picks.
 */
using OBVATO.Cat.Core.Providers;
using System;

namespace OBVATO.Cat.Core.Projects.Loaders
{
    /// <summary>
    /// It expands env variables
    /// </summary>
    public static class EnvironmentVariablesExpander
    {
        public static Row ExpandEnvironmentVariablesInTheRow(Row inputRow, string context, Serilog.ILogger logger, bool infoLoggingLevel, string message)
        {
            var newRow = new Row(context);

            int count = 0;
            foreach (var elem in inputRow)
            {
                var raw = elem.Value;
                // Null values are copied as they are, since there is nothing to expand.
                if (raw == null)
                {
                    newRow.Add(elem.Key, elem.Value);
                    continue;
                }
                string value = Environment.ExpandEnvironmentVariables(elem.Value?.ToString() ?? "");
                // Only a changed value is replaced, by its expanded string. An unchanged one keeps
                // its original object and type. The count tallies changed entries, not variables.
                if (raw?.ToString() != value)
                {
                    raw = value;
                    count++;
                }
                newRow.Add(elem.Key, raw);
            }
            if (count == 0)
            {
                logger.Verbose("No environment variable for potential replacement was found.");
            }
            else if (infoLoggingLevel)
            {
                logger.Information(message + $" Number of replaced variables: {count}");
            }
            else
            {
                logger.Debug(message + $" Number of replaced variables: {count}");
            }
            return newRow;
        }
    }
}
