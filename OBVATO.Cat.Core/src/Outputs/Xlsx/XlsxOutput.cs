/*
 * Writes all test results of a run into a single .xlsx workbook when the run completes, and does
 * nothing per test or per thread. The static Columns table drives both the header row and every
 * result row, so adding or reordering an entry changes both together. Complete builds the package
 * from scratch: a stylesheet whose positions the style constants refer to, one sheet of rows whose
 * cells CreateCell types by the runtime type of each value, and a workbook entry that links the
 * sheet to its part.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using OBVATO.Cat.Core.Executors;
using OBVATO.Cat.Core.Expectations;
using OBVATO.Cat.Core.Utils.FilePathResolver;
using Serilog;
using System;
using System.Globalization;
using System.Linq;

namespace OBVATO.Cat.Core.Outputs.Xlsx
{
    /// <summary>
    /// Writes one MS Excel workbook with a "Results" sheet: a bold header row, then one row per
    /// test result in the order of the summary. Times are real Excel dates, counts are numbers.
    /// </summary>
    public class XlsxOutput : FileOutput
    {
        /// <summary>Excel refuses longer text in a cell.</summary>
        private const int MaximumCellTextLength = 32767;

        // Style indexes of the stylesheet written below.
        private const uint HeaderStyle = 1;
        /// <summary>
        /// Index 2 is the third CellFormat in CreateStylesheet, the one that uses custom number
        /// format 164.
        /// </summary>
        private const uint DateTimeStyle = 2;

        /// <summary>
        /// Fixed in the constructor; Complete creates the workbook at this path.
        /// </summary>
        public string FilePath { get; private set; }

        public override string DefaultExtension => ".xlsx";

        /// <summary>
        /// Columns of the sheet: the header text and the value of a result. Null leaves the cell empty.
        /// </summary>
        private static readonly (string Header, Func<ITestOutput, object?> Value)[] Columns =
        [
            ("Suite", r => r.TestSuite),
            ("Test case", r => r.TestCase),
            ("Name", r => r.TestName),
            ("Full name", r => r.TestFullName),
            ("Result", r => r.TestResult?.ToString()),
            ("Message", r => r.Message),
            ("Started on", r => r.StartTime),
            ("Finished on", r => r.EndTime),
            ("Duration (s)", r => r.Duration?.TotalSeconds),
            ("Number of errors", r => r.NumberOfErrors),
            ("First data source", r => r.FirstDataSource),
            ("First query", r => r.FirstQuery),
            ("First rows read", r => r.FirstRowsRead),
            ("Second data source", r => r.SecondDataSource),
            ("Second query", r => r.SecondQuery),
            ("Second rows read", r => r.SecondRowsRead),
            ("Expectation", r => r.Expectation),
            ("Description", r => r.Description),
            ("Tags", r => r.TestDefinition == null ? null : string.Join(",", r.TestDefinition.Tags)),
            ("Exception", r => r.ExceptionMessage),
            ("Thread number", r => r.ThreadNumber),
            ("Execution guid", r => r.ExecutionGuid.ToString()),
        ];

        public XlsxOutput(IPathResolver pathResolver, string? file, ILogger logger) : base(pathResolver, logger)
        {
            // The path is resolved here, at construction, so Complete only has to create the file.
            FilePath = ResolvePathAndCreateDirectory(file);
        }

        public override void Complete(TestExecutionSummary summary)
        {
            // Create replaces any existing file at FilePath.
            using var document = SpreadsheetDocument.Create(FilePath, SpreadsheetDocumentType.Workbook);

            var workbookPart = document.AddWorkbookPart();
            workbookPart.Workbook = new Workbook();

            var stylesPart = workbookPart.AddNewPart<WorkbookStylesPart>();
            stylesPart.Stylesheet = CreateStylesheet();

            var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
            var sheetData = new SheetData();

            // Excel rows are 1-based; the header takes row 1, so the first result lands in row 2
            // and each later result one row further down.
            uint rowIndex = 1;
            var header = new Row { RowIndex = rowIndex };
            for (int i = 0; i < Columns.Length; i++)
            {
                // Header text goes through the same CreateCell as values; as a string it becomes
                // an inline string and then receives the bold style 1.
                header.Append(CreateCell(i, rowIndex, Columns[i].Header, HeaderStyle));
            }
            sheetData.Append(header);

            // With no results the sheet holds only the header row.
            foreach (var result in summary.Results)
            {
                rowIndex++;
                var row = new Row { RowIndex = rowIndex };
                for (int i = 0; i < Columns.Length; i++)
                {
                    object? value = Columns[i].Value(result);
                    // A null value gets no cell at all, so rows can be sparse; each cell carries
                    // its own reference, which keeps later cells in their columns, e.g. a missing
                    // Message still leaves "Started on" in column G.
                    if (value != null)
                    {
                        // A null style lets CreateCell choose: DateTime values get the date style,
                        // everything else stays on the default style 0.
                        row.Append(CreateCell(i, rowIndex, value, null));
                    }
                }
                sheetData.Append(row);
            }

            worksheetPart.Worksheet = new Worksheet(sheetData);

            // The Sheets element is added once the worksheet part exists, because the sheet entry
            // needs that part's relationship id from GetIdOfPart to point at it.
            var sheets = workbookPart.Workbook.AppendChild(new Sheets());
            sheets.Append(new Sheet
            {
                Id = workbookPart.GetIdOfPart(worksheetPart),
                SheetId = 1U,
                Name = "Results"
            });

            // Save writes the workbook XML; the using declaration then disposes the document,
            // which closes the package file.
            workbookPart.Workbook.Save();
        }

        public override void CreateWorkers(int numberOfThreads, string projectName)
        {
            //Noop - file based outputs don't create workers.
        }

        public override void Initialize()
        {
            //Noop - not required for file based output.
        }

        private static Cell CreateCell(int columnIndex, uint rowIndex, object value, uint? styleIndex)
        {
            // The reference, such as "C5", places the cell; cells are appended in increasing
            // column order within each row.
            var cell = new Cell { CellReference = CellReference(columnIndex, rowIndex) };

            switch (value)
            {
                // Excel keeps dates as numbers: ToOADate gives a day count with the time of day as
                // the fraction, so six in the morning adds 0.25; the invariant culture writes the
                // decimal point as a dot.
                case DateTime dateTime:
                    cell.DataType = CellValues.Number;
                    cell.CellValue = new CellValue(dateTime.ToOADate().ToString(CultureInfo.InvariantCulture));
                    // A caller's style replaces the date style; the early return skips the general
                    // style step below.
                    cell.StyleIndex = styleIndex ?? DateTimeStyle;
                    return cell;
                // Any other type, float or bool included, falls through to the text branch.
                case int or long or double or decimal:
                    cell.DataType = CellValues.Number;
                    // The invariant culture writes 1.5 seconds as "1.5", not "1,5", whatever the
                    // machine's culture is.
                    cell.CellValue = new CellValue(Convert.ToString(value, CultureInfo.InvariantCulture)!);
                    break;
                default:
                    // A null from ToString becomes an empty text cell.
                    string text = value.ToString() ?? "";
                    // Longer text is cut to its first 32767 characters rather than dropped, so an
                    // over-long message still shows its start.
                    if (text.Length > MaximumCellTextLength)
                    {
                        text = text[..MaximumCellTextLength];
                    }
                    cell.DataType = CellValues.InlineString;
                    // Preserve keeps leading and trailing spaces, which XML readers could
                    // otherwise drop.
                    cell.InlineString = new InlineString(new Text(text) { Space = SpaceProcessingModeValues.Preserve });
                    break;
            }

            if (styleIndex != null)
            {
                cell.StyleIndex = styleIndex;
            }
            return cell;
        }

        /// <summary>
        /// Style 0 is the default, 1 bold for the header, 2 a date and time.
        /// </summary>
        private static Stylesheet CreateStylesheet()
        {
            // Position inside each collection is the index other entries use: CellFormat 2 points
            // at NumberingFormat 164, the first id open to custom formats, and FontId 1 is the
            // bold font. The two fills are the pair Excel reserves at positions 0 and 1. Each
            // Count equals its number of children.
            return new Stylesheet(
                new NumberingFormats(
                    new NumberingFormat { NumberFormatId = 164U, FormatCode = "yyyy-mm-dd hh:mm:ss" })
                { Count = 1U },
                new Fonts(
                    new Font(),
                    new Font(new Bold()))
                { Count = 2U },
                new Fills(
                    new Fill(new PatternFill { PatternType = PatternValues.None }),
                    new Fill(new PatternFill { PatternType = PatternValues.Gray125 }))
                { Count = 2U },
                new Borders(new Border()) { Count = 1U },
                new CellFormats(
                    new CellFormat { NumberFormatId = 0U, FontId = 0U, FillId = 0U, BorderId = 0U },
                    new CellFormat { NumberFormatId = 0U, FontId = 1U, FillId = 0U, BorderId = 0U, ApplyFont = true },
                    new CellFormat { NumberFormatId = 164U, FontId = 0U, FillId = 0U, BorderId = 0U, ApplyNumberFormat = true })
                { Count = 3U });
        }

        private static string CellReference(int columnIndex, uint rowIndex)
        {
            // Column 2 in row 5 gives "C5".
            return ColumnName(columnIndex) + rowIndex.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>0 is "A", 25 "Z", 26 "AA".</summary>
        private static string ColumnName(int columnIndex)
        {
            string name = "";
            // Letters form a base-26 scheme with no zero digit, so the index is shifted to 1-based
            // and each step subtracts 1 before taking a digit.
            int index = columnIndex + 1;
            while (index > 0)
            {
                // Trace for 27: index 28; remainder 1 gives "B" and index becomes 1; remainder 0
                // gives "A" and index becomes 0, so the name is "AB".
                int remainder = (index - 1) % 26;
                name = (char)('A' + remainder) + name;
                index = (index - 1) / 26;
            }
            return name;
        }
    }
}
