namespace OBVATO.Cat.Core.Utils.TableFormatting;

/// <summary>
/// Header, footer and rows must all share one column count, and the first one added fixes it.
/// </summary>
public interface ITableFormatter
{
	void SetHeader(params string[] header);
	void SetFooter(string[] footer);

	void AddRow(IEnumerable<object> values);

	/// <summary>
	/// Options to control the table formatting preferences.
	/// Updating them at any time is allowed.
	/// </summary>
	public TableFormatterOptions Options { get; set; }

	/// <summary>
	/// Returns the formatted table as text.
	/// </summary>
	string GetTable();
}
