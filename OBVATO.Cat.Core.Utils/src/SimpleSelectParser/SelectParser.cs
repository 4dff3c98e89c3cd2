namespace OBVATO.Cat.Core.Utils.SimpleSelectParser;

using System.Text;
using System.Text.RegularExpressions;

public class SelectParser
	: ISelectParser
{
	/// <summary>
	/// Comments are removed before trimming and stripping trailing semicolons, so a semicolon
	/// followed by a comment is stripped too. SQL keeps the untouched input.
	/// </summary>
	public ISelectStructure Parse(string sql)
	{
		string wipSQL = removeComments(sql);
		wipSQL = sanitize(wipSQL);
		var splitter = new Splitter(wipSQL);

		return parse(sql, splitter);
	}

	/// <summary>
	/// Removes semicolons and surrounding whitespaces.
	/// </summary>
	private string sanitize(string sql)
	{
		return sql.Trim().TrimEnd(';');
	}

	// This is a very simple removal of comments that could cause problems because
	// it does not take into account, for example, whether the comment-like code
	// is a part of a string.
	private string removeComments(string sql)
	{
		return removeCommentsUsingRegex(sql);
	}

	/// <summary>
	/// The order matters: SELECT, then FROM, then WHERE, each read from the same splitter.
	/// </summary>
	private SelectStructure parse(string originalSQL, Splitter splitter)
	{
		var result = new SelectStructure(originalSQL);

		parseSelect(result, splitter);
		parseFrom(result, splitter);
		parseWhere(result, splitter);

		return result;
	}

	private void parseSelect(SelectStructure result, Splitter splitter)
	{
		// Brackets are stripped from every column name and empty entries are dropped, so "SELECT
		// [a], , b" yields a and b.
		result.Select = splitter.SelectPart.Split(',')
							.Select(s => s.Trim().TrimStart('[').TrimEnd(']'))
							.Where(s => !string.IsNullOrWhiteSpace(s))
							.ToArray();
	}

	private void parseFrom(SelectStructure result, Splitter splitter)
	{
		if (!string.IsNullOrWhiteSpace(splitter.FromPart))
		{
			result.From = splitter.FromPart.Trim().TrimStart('[').TrimEnd(']');
		}
	}

	private void parseWhere(SelectStructure result, Splitter splitter)
	{
		if (splitter.WherePart is null)
		{
			return;
		}

		// The split on "AND" is case-sensitive and also splits inside values or names containing
		// "AND". Each condition must contain '=', or indexing [1] throws.
		string[] whereConditions = splitter.WherePart.Split("AND").Select(s => s.Trim()).ToArray();

		foreach (string condition in whereConditions)
		{
			string[] conditionParts = condition.Split('=', 2).Select(s => s.Trim()).ToArray();
			// Add throws on a duplicate column name. Single quotes are stripped from the value.
			result.Where.Add(conditionParts[0].TrimStart('[').TrimEnd(']'),
											 conditionParts[1].TrimStart('\'').TrimEnd('\''));
		}
	}

	private static string removeCommentsUsingRegex(string code)
	{
		string pattern = "(@(?:\"[^\"]*\")+|\"(?:[^\"\\n\\\\]+|\\\\.)*\"|'(?:[^'\\n\\\\]+|\\\\.)*')|" +
						 @"//.*|/\*(?s:.*?)\*/";

		// Keep the strings in the code and drop the C-style comments.
		string[] lines = Regex.Replace(code, pattern, "$1").Replace("\r\n", "\n").Split('\n');

		var sb = new StringBuilder();

		foreach (string line in lines)
		{
			// A "--" line comment is cut at its first occurrence, even when it sits inside a
			// quoted value.
			int indexOfStartOfSingleLineComment = line.IndexOf("--");

			if (indexOfStartOfSingleLineComment >= 0)
			{
				sb.AppendLine(line[0..indexOfStartOfSingleLineComment]);
			}
			else
			{
				sb.AppendLine(line);
			}
		}

		return sb.ToString();
	}
}
