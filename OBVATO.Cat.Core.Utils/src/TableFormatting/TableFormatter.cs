/*
 * Renders rows with an optional header and footer as a box-drawn text table. Rows, header and
 * footer are kept in an internal Table, which checks the column count. GetTable recomputes
 * per-column widths into Statistics and rebuilds the text in a reused StringBuilder in this order:
 * top border, header and divider, rows, footer and divider, then bottom border. Widths are capped
 * by the options, so a longer cell is cut and ends with an ellipsis.
 */
namespace OBVATO.Cat.Core.Utils.TableFormatting;

using OBVATO.Cat.Core.Utils.Formatting;
using System.Text;

/// <summary>
/// Formats a high level object with tabular structure, usually a data table.
/// </summary>
public class TableFormatter
	: ITableFormatter
{
	private const int trailingSpacesDefault = 1;
	private const int maximumColumnLengthDefault = 25;

	private readonly Table table = new();
	public TableFormatterOptions Options { get; set; }
	private TableStatistics Statistics { get; set; } = new();
	private readonly StringBuilder sb = new();

	public TableFormatter(TableFormatterOptions? options = null)
	{
		Options = options
			?? new TableFormatterOptions(trailingSpacesDefault,
																	 maximumColumnLengthDefault,
																	 "<< The set is empty. >>");
	}

	/// <summary>
	/// Each column's width is its longest cell, header or footer text, capped at
	/// MaximumDisplayedColumnLength; for example, cells of length 3 and 40 with a cap of 25 give
	/// 25. A null cell counts as length 0. With no column count yet, the method returns early and
	/// leaves Statistics unchanged.
	/// </summary>
	private void ComputeStatistics()
	{
		if (table.TableColumnCount is null)
		{
			return;
		}

		Statistics.ColumnCount = table.TableColumnCount.Value;
		Statistics.RowCount = table.Rows.Count;

		Statistics.ActualMaxLengths = new int[table.TableColumnCount.Value];

		for (int r = 0; r < table.Rows.Count; r++)
		{
			for (int c = 0; c < table.TableColumnCount; c++)
			{
				int currentLength = table.Rows[r][c]?.ToString()?.Length ?? 0;

				if (Statistics.ActualMaxLengths[c] < currentLength)
				{
					Statistics.ActualMaxLengths[c] =
						Math.Min(currentLength, Options.MaximumDisplayedColumnLength);
				}
			}
		}

		if (table.Header is not null)
		{
			for (int c = 0; c < table.TableColumnCount; c++)
			{
				int currentLength = table.Header[c].Length;

				if (Statistics.ActualMaxLengths[c] < currentLength)
				{
					Statistics.ActualMaxLengths[c] =
						Math.Min(currentLength, Options.MaximumDisplayedColumnLength);
				}
			}
		}

		if (table.Footer is not null)
		{
			for (int c = 0; c < table.TableColumnCount; c++)
			{
				int currentLength = table.Footer[c].Length;

				if (Statistics.ActualMaxLengths[c] < currentLength)
				{
					Statistics.ActualMaxLengths[c] =
						Math.Min(currentLength, Options.MaximumDisplayedColumnLength);
				}
			}
		}
	}

	public string GetTable()
	{
		// This runs on every call, so rows added since an earlier call are measured too.
		ComputeStatistics();
		sb.Clear();

		// No header and no rows.
		if (table.Header is null && !table.Rows.Any())
		{
			// The text is returned alone, without any border, and a table that has only a footer
			// also ends here.
			return Options.EmptyRowText;
		}

		AddTopOfTable();

		if (table.Header is not null)
		{
			AddDataRow(table.Header);
			AddDivider('╧');
		}

		if (table.Rows.Any())
		{
			foreach (var row in table.Rows)
			{
				AddDataRow(row);
			}
		}
		else
		{
			AddEmptyRow();
		}

		if (table.Footer is not null)
		{
			AddDivider('╤');
			AddDataRow(table.Footer);
		}

		AddBottomOfTable();

		// No data.
		if (!table.Rows.Any())
		{
			// With a header or footer but no rows, the empty text is printed below the box as well
			// as the blank row inside it.
			sb.AppendLine(Options.EmptyRowText);
		}

		return sb.ToString();
	}

	/// <summary>
	/// Writes each cell between '│' separators, padded or cut to its column width plus trailing
	/// spaces, and ends the line after the last column. The row needs at least ColumnCount items,
	/// which Table's count check ensures.
	/// </summary>
	private void AddDataRow(object[] row)
	{
		sb.Append('│');

		for (int i = 0; i < Statistics.ColumnCount; i++)
		{
			string valueToWrite = GetFormattedValue(row[i]?.ToString(),
										Statistics.ActualMaxLengths[i],
									  Options.TrailingSpacesCount);

			sb.Append(valueToWrite);
			sb.Append('│');

			if (i == Statistics.ColumnCount - 1)
			{
				sb.AppendLine();
			}
		}
	}

	private void AddBottomOfTable()
	{
		sb.Append('└');

		for (int i = 0; i < Statistics.ColumnCount; i++)
		{
			sb.Append(new string('─',
						 Statistics.ActualMaxLengths[i] + Options.TrailingSpacesCount));

			if (i == Statistics.ColumnCount - 1)
			{
				sb.AppendLine("┘");
			}
			else
			{
				// With no rows and no footer, the joints are drawn flat because AddEmptyRow spans
				// all columns.
				sb.Append(Statistics.RowCount > 0 || table.Footer is not null
										? '┴'
										: '─');
			}
		}
	}

	private void AddTopOfTable()
	{
		sb.Append('┌');

		for (int i = 0; i < Statistics.ColumnCount; i++)
		{
			sb.Append(new string('─',
						 Statistics.ActualMaxLengths[i] + Options.TrailingSpacesCount));

			if (i == Statistics.ColumnCount - 1)
			{
				sb.AppendLine("┐");
			}
			else
			{
				sb.Append('┬');
			}
		}
	}

	private void AddEmptyRow()
	{
		sb.Append('│');

		// This equals the interior of a normal row: all widths, all trailing spaces and
		// ColumnCount−1 inner separators. For example, widths 3 and 5 with one trailing space give
		// 2 + 2 + 8 − 1 = 11.
		int emptyRowLength = Statistics.ColumnCount
												  + Statistics.ColumnCount
												  * Options.TrailingSpacesCount
												  + Statistics.ActualMaxLengths.Sum()
												  - 1;

		string emptyRow = new(' ', emptyRowLength);

		sb.Append(emptyRow);
		sb.Append('│');
		sb.AppendLine();
	}

	private void AddDivider(char jointWithoutRows)
	{
		sb.Append('╞');

		for (int i = 0; i < Statistics.ColumnCount; i++)
		{
			sb.Append(new string('═',
						 Statistics.ActualMaxLengths[i] + Options.TrailingSpacesCount));

			if (i == Statistics.ColumnCount - 1)
			{
				sb.AppendLine("╡");
			}
			else
			{
				// With no rows, the header's divider closes the column separators above the single
				// empty row ('╧') and the footer's divider opens them again ('╤').
				sb.Append(Statistics.RowCount > 0
									 ? '╪'
									 : jointWithoutRows);
			}
		}
	}

	/// <summary>
	/// An over-long value is cut to maxLength−3 characters followed by "...", and a shorter one is
	/// padded to maxLength; then the trailing spaces are added. For example, a 30-character value
	/// with maxLength 25 becomes its first 22 characters followed by "...".
	/// </summary>
	private static string GetFormattedValue(string? value, int maxLength,
			int trailingSpacesCount)
	{
		string valueToWrite = value ?? "";

		if (valueToWrite.Length > maxLength)
		{
			valueToWrite = $"{valueToWrite.AsSpan(0, maxLength - "...".Length)}{"...".AsSpan()}";
		}
		else
		{
			// Pad with spaces to make the whole table aligned.
			valueToWrite += new string(' ', maxLength - valueToWrite.Length);
		}

		valueToWrite += new string(' ', trailingSpacesCount);

		return valueToWrite;
	}

	/// <summary>
	/// Each of these public methods passes straight to Table, which checks the column count.
	/// </summary>
	public void AddRow(IEnumerable<object> values)
	{
		table.AddRow(values);
	}

	public void SetHeader(IEnumerable<string> headers)
	{
		table.SetHeader(headers);
	}

	public void SetFooter(IEnumerable<string> footers)
	{
		table.SetFooter(footers);
	}

	public void SetHeader(params string[] header)
	{
		table.SetHeader(header);
	}

	public void SetFooter(string[] footer)
	{
		table.SetFooter(footer);
	}
}
