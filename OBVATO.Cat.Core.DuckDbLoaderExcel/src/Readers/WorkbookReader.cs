/*
 * Opens an xlsx file read-only and chooses either all sheets or the requested ones. It flattens
 * the shared string table into a dictionary and reads each sheet through one SheetReader. For each
 * sheet it publishes a start event, a finished-reading event with the data row count, and a
 * finished-loading event with the elapsed time. Settings fall back to a default
 * DuckDbExcelLoaderSettings.
 */
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

using OBVATO.Cat.Core.DuckDbLoaderExcel.Events;

namespace OBVATO.Cat.Core.DuckDbLoaderExcel.Readers;

public class WorkbookReader
{
  /// <summary>
  /// Reassigned on each ReadSheets call and used only within that call.
  /// </summary>
  private SharedStringTable sharedStringTable;
  private readonly EventAggregator _eventAggregator;

  public WorkbookReader(EventAggregator eventAggregator)
  {
    _eventAggregator = eventAggregator;
  }
  public void ReadSheets(
    string xlsxFilePath,
    IEnumerable<string>? requestedSheetNames = null,
    DuckDbExcelLoaderSettings? settings = null
  )
  {
    var xlsxFileName = Path.GetFileName(xlsxFilePath);
    // FileShare.ReadWrite lets the file open even while another process has it open for writing.
    using var fileStream = new FileStream(xlsxFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
    using var spreadsheetDocument = SpreadsheetDocument.Open(fileStream, false);
    var workbookPart = spreadsheetDocument.WorkbookPart;
    // The stylesheet is null when the workbook has no styles part. It is passed along unchanged in
    // StartReadingSheet.
    var stylesheet = workbookPart!.WorkbookStylesPart?.Stylesheet;
    sharedStringTable = workbookPart.SharedStringTablePart?.SharedStringTable;

    Sheets? sheets = workbookPart.Workbook.GetFirstChild<Sheets>();

    IEnumerable<Sheet> requestedSheets;
    IEnumerable<Sheet> sheetElements = sheets!.Elements<Sheet>();
    // A null or empty list selects every sheet, in workbook order.
    if (requestedSheetNames == null || !requestedSheetNames.Any())
    {
      // Use all sheets when none specified
      requestedSheets = sheetElements;
    }
    else
    {
      // Use specified sheets
      var orderedSheets = new List<Sheet>();
      // Keeps the requested order, and a name given twice is read twice. Names match
      // case-insensitively. An unknown name throws before any sheet is read.
      foreach (var requestedSheetName in requestedSheetNames)
      {
        var sheet = sheets!.Elements<Sheet>()
                      .FirstOrDefault(s => s.Name.ToString().Equals(requestedSheetName, StringComparison.InvariantCultureIgnoreCase))
                    ?? throw new Exception($"The workbook does not contain requested sheet name: '{requestedSheetName}'");
        orderedSheets.Add(sheet);
      }
      requestedSheets = orderedSheets;
    }
    // Convert SharedStringTable to Dictionary for O(1) lookups
    Dictionary<int, string> sharedStrings = ConvertSharedStringTable(sharedStringTable);
    var sheetReader = new SheetReader(workbookPart, sharedStrings, _eventAggregator);
    settings ??= new DuckDbExcelLoaderSettings();
    foreach (var sheet in requestedSheets)
    {
      var startTime = DateTime.UtcNow;
      // With normalization off, the raw sheet name is used as the table name.
      var normalizedSheetName = settings.NormalizeTableNames ? Utils.NormalizeName(sheet.Name) : sheet.Name!.Value!;
      _eventAggregator.Publish(new StartReadingSheet(sheet.Name, normalizedSheetName, settings.DefaultSchema, stylesheet, xlsxFileName, xlsxFilePath));
      // Removes the header from the count. For example, a header plus 10 data rows makes ReadSheet
      // return 11, giving 10. An empty sheet returns 0, which becomes -1 here and is clamped to 0
      // below.
      var rowCounter = sheetReader.ReadSheet(sheet, xlsxFileName, xlsxFilePath, settings.BatchSize, settings.Headers) - (settings.Headers ? 1 : 0);
      rowCounter = rowCounter < 0 ? 0 : rowCounter;
      _eventAggregator.Publish(new FinishedReadingSheet(sheet.Name, normalizedSheetName, settings.DefaultSchema, rowCounter, xlsxFileName, xlsxFilePath));
      // The elapsed time spans from just before the start event until after the finished-reading
      // event, measured in UTC.
      var finishTime = DateTime.UtcNow;
      _eventAggregator.Publish(new FinishedLoadingSheet(sheet.Name, normalizedSheetName, settings.DefaultSchema, rowCounter, xlsxFileName, xlsxFilePath, finishTime - startTime));
    }

  }

  /// <summary>
  /// Converts OpenXML SharedStringTable to Dictionary for O(1) lookups during cell processing.
  /// </summary>
  /// <param name="sharedStringTable">The SharedStringTable from the Excel file</param>
  /// <returns>Dictionary mapping shared string indices to their text values</returns>
  public static Dictionary<int, string> ConvertSharedStringTable(SharedStringTable? sharedStringTable)
  {
    // Keys are each item's position among the SharedStringItem children, starting at 0, which
    // matches the index a shared-string cell stores. InnerText joins the text of all runs in an
    // item. A missing table yields an empty dictionary.
    var dictionary = new Dictionary<int, string>();
    
    if (sharedStringTable == null)
      return dictionary;
    
    int index = 0;
    foreach (var item in sharedStringTable.Elements<SharedStringItem>())
    {
      dictionary[index] = item.InnerText;
      index++;
    }
    
    return dictionary;
  }
}
