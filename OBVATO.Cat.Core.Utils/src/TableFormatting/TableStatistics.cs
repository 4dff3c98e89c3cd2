/*
 * Per-render column widths, column count and row count filled in by TableFormatter.
 */
namespace OBVATO.Cat.Core.Utils.TableFormatting;

internal class TableStatistics
{
	public int[] ActualMaxLengths { get; set; } = [];
	public int ColumnCount { get; set; }
	public int RowCount { get; set; }
}
