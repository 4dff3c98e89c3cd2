/*
 * Holds table rows plus an optional header and footer, and makes them share one column count.
 * Whichever of AddRow, SetHeader or SetFooter runs first sets TableColumnCount from its length,
 * and every later call must match it or an exception is thrown. The header and footer can each be
 * set only once and must not be empty.
 */
namespace OBVATO.Cat.Core.Utils.Formatting;

internal class Table
{
	public readonly List<object[]> Rows = [];
	public string[]? Header { get; set; } = null;
	public string[]? Footer { get; set; } = null;
	public int? TableColumnCount { get; set; } = null;

	public void AddRow(IEnumerable<object> row)
	{
		// An empty row is accepted, and if it comes first it fixes the column count at zero, after
		// which no non-empty header or footer can be set.
		int length = row.Count();

		if (TableColumnCount is not null && TableColumnCount != length)
		{
			throw new Exception("The row being added has different number " +
								"of columns than the rest of the table.");
		}

		TableColumnCount ??= length;

		Rows.Add(row.ToArray());
	}

	public void SetHeader(IEnumerable<string> headers)
	{
		ArgumentNullException.ThrowIfNull(headers);

		if (!headers.Any())
		{
			throw new Exception("The provided header contains no column names.");
		}

		if (Header is not null)
		{
			throw new Exception("Header is already set.");
		}

		int length = headers.Count();

		if (TableColumnCount is not null && TableColumnCount != length)
		{
			throw new Exception("The header being added has different number " +
								"of columns than the rest of the table.");
		}

		if (TableColumnCount == null)
		{
			TableColumnCount = length;
		}

		Header = headers.ToArray();
	}

	public void SetFooter(IEnumerable<string> footers)
	{
		ArgumentNullException.ThrowIfNull(footers);

		if (!footers.Any())
		{
			throw new Exception("The provided footer contains no column names.");
		}

		if (Footer != null)
		{
			throw new Exception("Footer is already set.");
		}

		int length = footers.Count();

		if (TableColumnCount is not null && TableColumnCount != length)
		{
			throw new Exception("The footer being added has different number " +
								"of columns than the rest of the table.");
		}

		if (TableColumnCount == null)
		{
			TableColumnCount = length;
		}

		Footer = footers.ToArray();
	}
}
