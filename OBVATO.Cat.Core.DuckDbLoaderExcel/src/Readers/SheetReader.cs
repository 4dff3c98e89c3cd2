/*
 * Streams one worksheet row by row through OpenXmlReader, fills a reusable BatchData and publishes
 * each full batch through the event aggregator. The first row fixes the column count and is
 * announced with FirstRowRead. When headers are on, that first row is kept out of the batches.
 * Style data from all batched rows accumulates in one list, and ColumnFormatsRead publishes it
 * just before the first batch. A final batch is sent after the loop, even an empty one if no batch
 * was sent before.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using OBVATO.Cat.Core.DuckDbLoaderExcel.DataStructures;
using OBVATO.Cat.Core.DuckDbLoaderExcel.Events;
using OBVATO.Cat.Core.DuckDbLoaderExcel.Readers.DataStructures;

namespace OBVATO.Cat.Core.DuckDbLoaderExcel.Readers;

public class SheetReader
{
  private readonly WorkbookPart _workbookPart;
  private readonly Dictionary<int, string> _sharedStrings;
  private readonly EventAggregator _eventAggregator;
  
  public SheetReader(WorkbookPart workbookPart, Dictionary<int, string> sharedStrings, EventAggregator eventAggregator)
  {
    _workbookPart = workbookPart;
    _sharedStrings = sharedStrings;
    _eventAggregator = eventAggregator;
  }

  /// <summary>
  /// Streams the rows of one sheet into batches. The first row announces the columns (as header
  /// or as first data row); gaps between row numbers become empty rows. Returns the number of
  /// rows read, the header included.
  /// </summary>
  public int ReadSheet(Sheet sheet, string fileName, string filePath, int batchSize, bool headers)
  {
    var sheetName = sheet.Name!.Value!;
    var worksheetPart = (WorksheetPart)_workbookPart.GetPartById(sheet.Id!.Value!);
    // The reader streams the worksheet XML instead of loading it whole, and it is disposed when
    // the method returns.
    using var reader = OpenXmlReader.Create(worksheetPart);
    var rowReader = new RowReader(reader, _sharedStrings);
    var batchData = new BatchData(batchSize, sheetName);
    var styleIndexes = new List<StyleData>();
    // Zero tells ReadRowWithFormats to take every cell in the row. After the first row, this value
    // caps the width of every later row.
    short numberOfColumns = 0;
    int rowsRead = 0;
    // Tracks the previous row number so that gaps in row numbering can be detected.
    int lastRowIndex = 0;
    while (reader.Read())
    {
      // Only start tags of Row elements are processed. Closing tags and all other elements are
      // skipped.
      if (reader.ElementType != typeof(Row) || !reader.IsStartElement)
      {
        continue;
      }
      var (rowIndex, cells, formats) = rowReader.ReadRowWithFormats(numberOfColumns);
      if (rowsRead == 0)
      {
        // Cells beyond this width in later rows are dropped by RowReader.
        numberOfColumns = (short)cells.Length;
        _eventAggregator.Publish(new FirstRowRead(cells, headers, sheetName));
      }
      else
      {
        // Fills gaps with empty rows. For example, if lastRowIndex is 3 and rowIndex is 6, rows 4
        // and 5 are added as empty arrays. A rowIndex of 0 (no RowIndex attribute) adds nothing.
        // Gaps before the very first row are never filled.
        for (var missing = lastRowIndex + 1; rowIndex > 0 && missing < rowIndex; missing++)
        {
          batchData.AddEmptyRow(new string?[numberOfColumns]);
          rowsRead++;
          if (batchData.IsFull)
          {
            SendBatchForProcessing(batchData, styleIndexes, sheetName, fileName, filePath);
          }
        }
      }
      lastRowIndex = rowIndex;
      rowsRead++;
      // The header still counts toward rowsRead, but its cells and formats go into no batch.
      if (rowsRead == 1 && headers)
      {
        continue;
      }
      // Formats keep accumulating after the first batch, but only the first batch publishes them.
      styleIndexes.AddRange(formats);
      batchData.AddRow(cells);
      if (batchData.IsFull)
      {
        SendBatchForProcessing(batchData, styleIndexes, sheetName, fileName, filePath);
      }
    }
    // No Row start element was found in the sheet.
    if (rowsRead == 0)
    {
      _eventAggregator.Publish(new SheetIsEmpty(sheetName, fileName, filePath));
      return 0;
    }
    // The first batch creates the table, so a sheet with only a header still sends an empty one.
    if (batchData.HasRows || batchData.BatchNumber == 1)
    {
      SendBatchForProcessing(batchData, styleIndexes, sheetName, fileName, filePath);
    }
    return rowsRead;
  }

  /// <summary>
  /// The same BatchData object is published every time. Clear then increments BatchNumber, so
  /// ColumnFormatsRead is published only once per sheet.
  /// </summary>
  private void SendBatchForProcessing(BatchData batchData, List<StyleData> styleIndexes, string sheetName, string fileName, string filePath)
  {
    if (batchData.BatchNumber == 1)
    {
      _eventAggregator.Publish(new ColumnFormatsRead(styleIndexes));
    }
    _eventAggregator.Publish(new BatchRead(batchData, sheetName, fileName, filePath));
    batchData.Clear();
  }
}
