/*
 * Result of parsing a SELECT: the raw SQL, the column names, the table name and the WHERE
 * column-to-value pairs. The one-argument constructor leaves the rest empty, and the parser fills
 * them through internal setters.
 */
namespace OBVATO.Cat.Core.Utils.SimpleSelectParser;

/// <summary>
/// The parsed result of a Select statement.
/// </summary>
public class SelectStructure
	: ISelectStructure
{
	public string? SQL { get; private set; }
	public string[] Select { get; internal set; } = [];
	public string From { get; internal set; } = "";
	public Dictionary<string, string> Where { get; internal set; } = [];

	public SelectStructure(string sql)
	{
		SQL = sql;
	}

	public SelectStructure(string sql, string[] select, string from,
												 Dictionary<string, string> where)
	{
		SQL = sql;
		Select = select;
		From = from;
		Where = where;
	}
}
