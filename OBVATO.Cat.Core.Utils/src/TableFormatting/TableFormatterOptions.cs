/*
 * Holds the trailing-space count, the maximum shown column width and the text printed for an empty
 * table. Any constructor argument left null keeps its property default.
 */
namespace OBVATO.Cat.Core.Utils.TableFormatting;

public class TableFormatterOptions
{
	public byte TrailingSpacesCount { get; set; } = 1;
	public int MaximumDisplayedColumnLength { get; set; } = 25;
	public string EmptyRowText { get; set; } = "<< The set is empty. >>";

	public TableFormatterOptions(
		byte? trailingSpacesCount = null,
		int? maximumDisplayedColumnLength = null,
		string? emptyRowText = null
	)
	{
		if (trailingSpacesCount is not null)
		{
			// The cast only unwraps the nullable byte.
			TrailingSpacesCount = (byte)trailingSpacesCount;
		}

		if (maximumDisplayedColumnLength is not null)
		{
			MaximumDisplayedColumnLength = (int)maximumDisplayedColumnLength;
		}

		if (emptyRowText is not null)
		{
			EmptyRowText = emptyRowText;
		}
	}
}
