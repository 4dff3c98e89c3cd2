/*
 * Builds the text message for a SetIsEmpty result. It states how many rows were found and whether
 * that count is exact, explains what the MaximumErrorsLogged setting shows, and adds a table of
 * the rows that were kept. It ends by saying whether the whole set was scanned.
 */
using System.Text;

using Humanizer;

using OBVATO.Cat.Core.Utils.TableFormatting;

namespace OBVATO.Cat.Core.Expectations.SetIsEmpty.Utils;

public class SetIsEmptyMessageFormatter(ITableFormatter tableFormatter)
{
    ITableFormatter tableFormatter = tableFormatter;

    public string GetMessage(SetIsEmptyResult result, string[] columnNames, int maximumErrorsLogged, short maximumSampleColumnLength)
    {
        // Column width and header are set on the shared formatter before the empty case returns.
        tableFormatter.Options.MaximumDisplayedColumnLength = maximumSampleColumnLength;

        tableFormatter.SetHeader(columnNames);

        if (result.SetIsEmpty)
        {
            return "No rows found, the set is empty.";
        }
        
        var sb = new StringBuilder();

        var exists = result.NumberOfErrorsFound == 1 ? "exists" : "exist";

        // The count is exact only when the whole set was scanned. For example, 3 rows found with
        // ScannedEntireSet true gives "exactly 3 rows exist".
        sb.AppendLine($"No row was expected, but {(result.ScannedEntireSet ? "exactly" : "at least")} {"row".ToQuantity(result.NumberOfErrorsFound)} {exists}.");

        // Each of the values 0, 1 and greater than 1 adds its own guidance lines.
        if (maximumErrorsLogged == 0)
        {
            sb.AppendLine("MaximumErrorsLogged setting is set to 0. To see actual data in the error message, set it to value between 1 and 50.");
        }
        else if (maximumErrorsLogged == 1)
        {
            sb.AppendLine("MaximumErrorsLogged setting is set to 1. To see more data in the error message, set it to value between 2 and 50.");
            sb.AppendLine("If the logs should not contain any data, set MaximumErrorsLogged to 0.");
        }
        else if (maximumErrorsLogged > 1)
        {
            sb.AppendLine("If the logs should not contain any data, set MaximumErrorsLogged to 0.");
        }

        // Rows are shown only when some were kept and the setting allows data in the message.
        if (result.ErroneousRows.Count > 0 && maximumErrorsLogged > 0)
        {
            sb.AppendLine();

            // The heading appears only when more rows were found than are shown.
            if (maximumErrorsLogged < result.NumberOfErrorsFound)
            {
                // For example, MaximumErrorsLogged 2 with 5 rows found gives "First 2 rows out of
                // total 5 rows found:".
                sb.AppendLine($"First {"row".ToQuantity(maximumErrorsLogged)} out of total {"row".ToQuantity(result.NumberOfErrorsFound)} found:");
            }

            foreach (var row in result.ErroneousRows)
            {
                tableFormatter.AddRow(row);
            }

            sb.AppendLine(tableFormatter.GetTable());
        }

        if (result.ScannedEntireSet)
        {
            sb.AppendLine("CAT scanned the entire set. There are no additional rows.");
        }
        else
        {
            sb.AppendLine("CAT did NOT scan the entire set. There may be additional rows.");
        }

        return sb.ToString();
    }
}
