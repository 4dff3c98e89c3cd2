namespace OBVATO.Cat.Core.Utils.SimpleSelectParser;

using System.Text.RegularExpressions;

/// <summary>
/// Splits a simple Select statement into its parts. The result contains 
/// the SELECT, FROM and WHERE parts. It does not contain ORDER BY, GROUP BY, 
/// HAVING, LIMIT or other less common clauses.
/// </summary>
internal class Splitter
{
	/// <summary>
	/// SelectPart and FromPart stay null until split runs. FromPart stays null when FROM is
	/// missing.
	/// </summary>
	public string SelectPart { get; private set; }
	public string FromPart { get; private set; }
	public string? WherePart { get; private set; }
	public string SQL { get; private set; }
	private int? indexOfSelect = null;
	private int? indexOfFrom = null;
	private int? indexOfWhere = null;

	public Splitter(string sql)
	{
		SQL = sql;
		findPositions();
		split();
	}

	/// <summary>
	/// Each loop keeps the last match, so the final SELECT, WHERE, or FROM before that WHERE, in the
	/// text wins. The optional leading whitespace is skipped by searching inside the match.
	/// </summary>
	private void findPositions()
	{
		var regexSelect = new Regex(@"\s?SELECT\s+", RegexOptions.IgnoreCase);

		foreach (Match m in regexSelect.Matches(SQL))
		{
			indexOfSelect = m.Index + m.Value.ToLower().IndexOf("select");
		}

		var regexWhere = new Regex(@"\s?WHERE\s+", RegexOptions.IgnoreCase);

		foreach (Match m in regexWhere.Matches(SQL))
		{
			indexOfWhere = m.Index + m.Value.ToLower().IndexOf("where");
		}

		var regexFrom = new Regex(@"\s?FROM\s+", RegexOptions.IgnoreCase);

		// WHERE is found first, so that a "from " inside a WHERE value is not taken for FROM.
		foreach (Match m in regexFrom.Matches(SQL).Where(m => indexOfWhere is null || m.Index < indexOfWhere))
		{
			indexOfFrom = m.Index + m.Value.ToLower().IndexOf("from");
		}
	}

	private void split()
	{
		if (indexOfSelect is null)
		{
			throw new SelectKeywordMissingException(
				"Parsing error. SELECT keyword is missing in the statement. Make sure it is " +
				"present and it is not commented.\n\n" + SQL);
		}

		if (indexOfFrom is null)
		{
			// Without FROM, everything after SELECT becomes the column list. For example, "SELECT
			// a" gives " a" from index 6 onward.
			SelectPart = SQL.Substring(indexOfSelect.Value + "select".Length,
				SQL.Length - (indexOfSelect.Value + "select".Length));
		}
		else
		{
			SelectPart = SQL.Substring(indexOfSelect.Value + "select".Length,
				indexOfFrom.Value - (indexOfSelect.Value + "select".Length));
		}

		// FROM lies before WHERE here, because findPositions skips FROM matches after WHERE.
		if (indexOfFrom is not null && indexOfWhere is not null)
		{
			FromPart = SQL.Substring(indexOfFrom.Value + "from".Length,
					indexOfWhere.Value - (indexOfFrom.Value + "from".Length));
		}
		else if (indexOfFrom is not null && indexOfWhere is null)
		{
			FromPart = SQL.Substring(indexOfFrom.Value + "from".Length,
					SQL.Length - (indexOfFrom.Value + "from".Length));
		}

		if (indexOfWhere is not null)
		{
			WherePart = SQL.Substring(indexOfWhere.Value + "where".Length);
		}
	}
}
