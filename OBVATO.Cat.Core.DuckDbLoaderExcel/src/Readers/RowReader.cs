using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;
using OBVATO.Cat.Core.DuckDbLoaderExcel.Readers.DataStructures;

namespace OBVATO.Cat.Core.DuckDbLoaderExcel.Readers;

/// <summary>
/// Turns one Open XML row into a dense array of cell strings; the reader must already be positioned
/// on a Row element.
/// </summary>
public class RowReader
{
  private readonly OpenXmlReader _reader;
  private readonly Dictionary<int, string> _sharedStrings;

  public RowReader(OpenXmlReader reader, Dictionary<int, string> sharedStrings)
  {
    _reader = reader;
    _sharedStrings = sharedStrings;
  }

  /// <summary>
  ///   This method reads a row from the Excel file. 
  /// </summary>
  /// <param name="numberOfColumns">Size of the returned array. Cells at or beyond this position are skipped.</param>
  /// <returns>(Row, cells)</returns>
  public (int, string[]) ReadRow(short numberOfColumns)
  {
    Row row = (Row)_reader.LoadCurrentElement() ?? throw new Exception();
    int rowIndex = (int)(row.RowIndex?.Value ?? 0);
    IEnumerable<Cell> cells = row.Elements<Cell>();
    // Cells without a reference take the next position after the previous cell, so "A1, (none),
    // D1" maps to columns 0, 1, 3.
    int autoColumnIndex  = 0;
    var valuesByColumn = new Dictionary<short, string>();
    foreach (Cell cell in cells)
    {
      int columnIndex;
      if (string.IsNullOrEmpty(cell.CellReference?.Value))
      {
        // Use auto-increment when CellReference is missing
        columnIndex = autoColumnIndex++;
      }
      else
      {
        // Parse column index from cell reference (e.g., "A1", "B2")
        columnIndex = GetColumnIndexFromReference(cell.CellReference.Value);
        autoColumnIndex = columnIndex + 1; // Update auto-increment for next cell
      }
      if (columnIndex >= 0)
      {
        // A count of zero means no column limit while collecting, but the array built below then
        // has zero length, so ReadRow returns no cells in that case.
        if (numberOfColumns == 0 || columnIndex < numberOfColumns)
        {
          var cellValue = GetCellValue(cell, _sharedStrings);
          // Add throws if two cells resolve to the same column, for example a referenced cell
          // followed by one that repeats its position.
          valuesByColumn.Add((short)columnIndex, cellValue);
        }
      }
    }
    // Columns with no cell in the row stay null, which keeps gaps apart from empty strings.
    string[] rowValues = new string[numberOfColumns];
    for (int i = 0; i < numberOfColumns; i++)
    {
      rowValues[i] = null;
    }
    foreach (var entry in valuesByColumn)
    {
      if (entry.Key < numberOfColumns)
        rowValues[entry.Key] = entry.Value;
    }
    return (rowIndex, rowValues);
  }

  /// <summary>
  ///   This method reads a row from the Excel file but it reads also formats. Formats includes
  ///   - ordinalPosition of the column data
  ///   - DataType of the column (Date, Number or String)
  ///   - Pure StyleIndex of the column
  ///     StyleIndex is a number that points to a specific formatting configuration in the workbook's style library.
  /// </summary>
  /// <param name="numberOfColumns">Here we have two options:
  /// <list type="bullet">
  /// <item>If it is zero we use all columns in the row; the size of the result follows the last cell.</item>
  /// <item>If > 0 we read only columns below that count.</item>
  /// </list>
  /// </param>
  /// <returns>(Row, cells)</returns>
  public (int, string[], List<StyleData>) ReadRowWithFormats(short numberOfColumns)
  {
    // Same column logic as ReadRow, but it also collects a StyleData entry for each non-empty cell
    // that has a style index or data type.
    var formatList = new List<StyleData>();
    Row row = (Row)_reader.LoadCurrentElement() ?? throw new Exception();
    int rowIndex = (int)(row.RowIndex?.Value ?? 0);
    IEnumerable<Cell> cells = row.Elements<Cell>();
    int autoColumnIndex = 0;
    var valuesByColumn = new Dictionary<short, string>();
    foreach (Cell cell in cells)
    {
      int columnIndex;
      if (string.IsNullOrEmpty(cell.CellReference?.Value))
      {
        // Use auto-increment when CellReference is missing
        columnIndex = autoColumnIndex++;
      }
      else
      {
        // Parse column index from cell reference (e.g., "A1", "B2")
        columnIndex = GetColumnIndexFromReference(cell.CellReference.Value);
        autoColumnIndex = columnIndex + 1; // Update auto-increment for next cell
      }
      if (columnIndex >= 0)
      {
        if (numberOfColumns == 0 || columnIndex < numberOfColumns)
        {
          var cellValue = GetCellValue(cell, _sharedStrings);
          valuesByColumn.Add((short)columnIndex, cellValue);

          // Short-circuit: when StyleIndex is null the DataType check decides; when StyleIndex is
          // present, its HasValue decides on its own.
          if (!string.IsNullOrEmpty(cellValue) && (cell.StyleIndex?.HasValue ?? cell.DataType?.HasValue ?? false))
          {
            // Only the first letter of the data type text is kept, for example 's' for a shared
            // string; the count starts at 1.
            formatList.Add(new StyleData((short)columnIndex, cell.DataType?.InnerText?.ToString()[0], cell.StyleIndex?.Value, 1));
          }
        }
      }
    }

    if(numberOfColumns == 0)
    {
      // With no limit the width is one past the last cell's column, for example 3 when the last
      // cell is C5.
      numberOfColumns = (short)autoColumnIndex;
    }

    string[] rowValues = new string[numberOfColumns];
    for (int i = 0; i < numberOfColumns; i++)
    {
        rowValues[i] = null;
    }
    foreach (var entry in valuesByColumn)
    {
      if (entry.Key < numberOfColumns)
        rowValues[entry.Key] = entry.Value;
    }

    return (rowIndex, rowValues, formatList);
  }

  private static string GetCellValue(Cell cell, Dictionary<int, string> sharedStrings)
  {
    string? value = cell.CellValue?.InnerText;

    // Check if this is a shared string reference
    if (cell.DataType?.Value == CellValues.SharedString)
    {
      // A shared string cell stores an index into the table, so a missing or out-of-range index
      // throws here.
      int index = int.Parse(value);
      return sharedStrings[index];
    }

    // Check if this is an inline string
    if (cell.DataType?.Value == CellValues.InlineString)
    {
      return cell.InlineString?.InnerText;
    }

    // Return regular value 
    return cell.CellValue?.InnerText;
  }

  /// <summary>
  /// Reads base-26 column letters, where "A" gives 0, "Z" gives 25 and "AA" gives 26; only
  /// upper-case letters map correctly.
  /// </summary>
  private static int GetColumnIndexFromReference(string cellReference)
  {
    if (string.IsNullOrEmpty(cellReference))
    {
      return -1; // No reference, use cell order as fallback
    }
    string columnLetters = new(cellReference.TakeWhile(char.IsLetter).ToArray());
    int columnIndex = 0;

    for (int i = 0; i < columnLetters.Length; i++)
    {
      // "AB" gives (1*26 + 2) - 1 = 27.
      columnIndex = columnIndex * 26 + (columnLetters[i] - 'A' + 1);
    }

    return columnIndex - 1; // Convert to 0-indexed
  }
}
