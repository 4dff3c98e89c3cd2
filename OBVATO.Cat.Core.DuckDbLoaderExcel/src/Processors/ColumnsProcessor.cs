/*
 * Keeps per-sheet state filled in by events: StartReadingSheet clears the columns and stores
 * schema, table and stylesheet, FirstRowRead builds the column list, and ColumnFormatsRead stores
 * per-column style counts. GetCreateTableStatement is then called by BatchDataProcessor, and
 * FinishedReadingSheet uses the stored style counts to try narrower column types one ALTER at a
 * time. Each failed ALTER is rolled back and ignored, so a column keeps the widest type that
 * worked.
 */
using DocumentFormat.OpenXml.Spreadsheet;
using OBVATO.Cat.Core.DuckDbLoaderExcel.DataStructures;
using OBVATO.Cat.Core.DuckDbLoaderExcel.Events;
using OBVATO.Cat.Core.DuckDbLoaderExcel.Readers.DataStructures;
using System.Linq;
using System.Text;

namespace OBVATO.Cat.Core.DuckDbLoaderExcel.Processors
{
    /// <summary>
    /// Builds the column list for the current sheet and, once the sheet is loaded, converts VARCHAR
    /// columns to BOOLEAN, DATE, TIME, TIMESTAMP or DOUBLE.
    /// </summary>
    public class ColumnsProcessor
    {
        private readonly DuckDbExcelLoaderSettings settings;
        private readonly DuckDbExecutor duckDbExecutor;
        private string schemaName;
        private string tableName;
        private Stylesheet stylesheet;
        /// <summary>
        /// Maps a cell format's number-format ID to a formatting category; an ID in no entry yields
        /// the enum's default value.
        /// </summary>
        private static readonly Dictionary<ExcelFormattingType, uint[]> formatDictionary = new()
        {
            { ExcelFormattingType.General, [0] },
            { ExcelFormattingType.Number, [1, 2, 3, 4, 37, 38, 39, 40] },
            { ExcelFormattingType.Currency, [5, 6, 7, 8] },
            { ExcelFormattingType.Accounting, [9, 10, 11, 12] },
            { ExcelFormattingType.Date, [14, 15, 16, 17, 30, 36, 50, 57] },
            { ExcelFormattingType.Time, [18, 19, 20, 21, 45, 46, 47] },
            { ExcelFormattingType.DateTime, [22] },
            { ExcelFormattingType.Percentage, [9, 10] },
            { ExcelFormattingType.Fraction, [12, 13] },
            { ExcelFormattingType.Scientific, [48] },
            { ExcelFormattingType.Text, [49] }
        };
        public IEnumerable<ColumnInfo> Columns => columns;
        /// <summary>
        /// Rebuilt for each sheet, in sheet column order; OrdinalPosition is the index into each
        /// row array.
        /// </summary>
        private readonly List<ColumnInfo> columns = [];

        /// <summary>
        /// Replaced wholesale on each ColumnFormatsRead; holds counts of cells per column, style
        /// index and data type.
        /// </summary>
        private List<StyleData> columnFormats = [];

        public ColumnsProcessor(EventAggregator eventAggregator, DuckDbExcelLoaderSettings settings, DuckDbExecutor duckDbExecutor)
        {
            this.settings = settings;
            this.duckDbExecutor = duckDbExecutor;
            eventAggregator.Subscribe<StartReadingSheet>(OnStartReadingSheet);
            eventAggregator.Subscribe<FirstRowRead>(OnFirstRowRead);
            eventAggregator.Subscribe<ColumnFormatsRead>(OnColumnFormatsRead);
            eventAggregator.Subscribe<FinishedReadingSheet>(OnFinishedReadingSheet);
        }

        private void OnColumnFormatsRead(ColumnFormatsRead read)
        {
            columnFormats = read.StyleData;
        }

        /// <summary>
        /// Clearing here is what keeps a previous sheet's columns from leaking into the next table.
        /// </summary>
        private void OnStartReadingSheet(StartReadingSheet started)
        {
            columns.Clear();
            schemaName = started.SchemaName;
            tableName = started.TableName;
            stylesheet = started.Stylesheet;
        }

        private void OnFirstRowRead(FirstRowRead firstRowRead)
        {
            if (firstRowRead.IsHeader)
            {
                InferColumnsFromHeaders(firstRowRead.Row);
            }
            else
            {
                InferColumnsFromFirstDataRow(firstRowRead.Row);
            }
        }

        /// <summary>
        /// Without headers, columns are named by position: a three-cell row gives Field1, Field2,
        /// Field3, or field1 and so on when normalization is on. NameOriginal stays null because
        /// there is no header text.
        /// </summary>
        private void InferColumnsFromFirstDataRow(string[] row)
        {
            var fieldPosition = (short)0;
            foreach (var _ in row)
            {
                fieldPosition++;
                var nameFromLetter = $"Field{fieldPosition}";
                var nameNormalized = settings.NormalizeColumnNames ? Utils.NormalizeName(nameFromLetter) : nameFromLetter;
                columns.Add(new ColumnInfo
                {
                    NameOriginal = null,
                    NameNormalized = nameNormalized,
                    NameDatabase = nameNormalized,
                    OrdinalPosition = (short)(fieldPosition - 1),
                    DatabaseType = default
                });
            }
        }

        private void InferColumnsFromHeaders(string[] row)
        {
            var fieldPosition = (short)0;
            for (short columnNumber = 0; columnNumber < row.Length; columnNumber++)
            {
                var text = row[columnNumber];
                // Blank headers are numbered by how many blanks came before, not by position:
                // headers "Id", "", "Name", "" give Field1 and Field2.
                if (string.IsNullOrWhiteSpace(text))
                {
                    fieldPosition++;
                    text = $"Field{fieldPosition}";
                }

                if (settings.NormalizeColumnNames)
                {
                    text = Utils.NormalizeName(text);
                }

                var fieldNameDatabase = text;
                // Duplicates are matched case-insensitively against earlier normalized names and
                // suffixed with the count plus one: headers "Id", "id", "ID" become Id, id_2 and
                // ID_3 in the database, while NameNormalized keeps the unsuffixed text.
                var countOfColumnsWithThatName = columns.Count(c => c.NameNormalized.Equals(fieldNameDatabase, StringComparison.InvariantCultureIgnoreCase));
                if (countOfColumnsWithThatName > 0)
                {
                    fieldNameDatabase = $"{text}_{countOfColumnsWithThatName + 1}";
                }

                columns.Add(new ColumnInfo
                {
                    NameOriginal = row[columnNumber],
                    NameNormalized = text,
                    NameDatabase = fieldNameDatabase,
                    OrdinalPosition = columnNumber,
                    DatabaseType = default
                });
            }
        }

        /// <summary>
        /// Replaces any existing table of the same name and creates every column as nullable
        /// VARCHAR; real types are applied later in OnFinishedReadingSheet. With schema main, table
        /// Sales and columns Name and Amount, the body lists "Name" VARCHAR NULL and "Amount"
        /// VARCHAR NULL.
        /// </summary>
        public string GetCreateTableStatement()
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.Append($@"CREATE SCHEMA IF NOT EXISTS {Utils.QuoteIdentifier(schemaName)};
DROP TABLE IF EXISTS {Utils.QuoteIdentifier(schemaName)}.{Utils.QuoteIdentifier(tableName)};
CREATE TABLE {Utils.QuoteIdentifier(schemaName)}.{Utils.QuoteIdentifier(tableName)}
(");
            foreach (var column in Columns)
            {
                stringBuilder.AppendLine($"\t{Utils.QuoteIdentifier(column.NameDatabase)} VARCHAR NULL,");
            }
            stringBuilder.AppendLine(");");
            return stringBuilder.ToString();
        }

        private void OnFinishedReadingSheet(FinishedReadingSheet sheet)
        {
            // With no data rows or AllVarchars set, every column stays VARCHAR.
            if (sheet.NumberOfDataRows == 0 || settings.AllVarchars)
            {
                return;
            }

            foreach (var column in Columns)
            {
                // Both choices use the most frequent value across the column's cells, so a few
                // differently formatted cells do not change the outcome.
                var numberFormat = GetMostUsedFormatting(columnFormats, column.OrdinalPosition, stylesheet);
                var dataTypeCode = GetMostUsedDataType(columnFormats, column.OrdinalPosition);
                var possibleDateTypes = new List<ExcelFormattingType> { ExcelFormattingType.Date, ExcelFormattingType.Time, ExcelFormattingType.DateTime };
                // BOOLEAN is tried only when most cells carry data type code 'b'; if that cast
                // fails, the date and DOUBLE steps below still run.
                if (dataTypeCode == 'b' && TryTypeAndFailSilently(column.NameDatabase, "BOOLEAN"))
                {
                    continue;
                }
                else if (possibleDateTypes.Contains(numberFormat))
                {
                    // Converts spreadsheet serial days to dates by adding serial minus 2 days to
                    // 1900-01-01, so serial 45000 becomes 2023-03-15; time and date-time columns
                    // keep the fraction of the day as TIME or TIMESTAMP.
                    var dateType = numberFormat == ExcelFormattingType.Time ? "TIME" : numberFormat == ExcelFormattingType.DateTime ? "TIMESTAMP" : "DATE";
                    var castDate = @$"ALTER TABLE {Utils.QuoteIdentifier(schemaName)}.{Utils.QuoteIdentifier(tableName)} 
ALTER {Utils.QuoteIdentifier(column.NameDatabase)} TYPE {dateType} 
USING CAST(TIMESTAMP '1900-01-01' + INTERVAL ((CAST({Utils.QuoteIdentifier(column.NameDatabase)} AS DOUBLE) - 2) * 86400) SECOND AS {dateType});";
                    if (TryCastAndFailSilently(castDate))
                    {
                        continue;
                    }
                }
                // Reached when the boolean and date attempts fail or do not apply; if DOUBLE also
                // fails, or the column is formatted as Text, the column stays VARCHAR.
                if (numberFormat != ExcelFormattingType.Text)
                {
                    TryTypeAndFailSilently(column.NameDatabase, "DOUBLE");
                }
            }
        }

        /// <summary>
        /// Groups the column's entries by style index, sums their cell counts and takes the
        /// largest; OrderByDescending is stable, so on a tie the group seen first wins. For style 3
        /// used by 40 cells and style 0 by 5, style 3 is chosen.
        /// </summary>
        private static ExcelFormattingType GetMostUsedFormatting(List<StyleData> columnFormats, short ordinalPosition, Stylesheet stylesheet)
        {
            var mostUsed = columnFormats
                .Where(c => c.OrdinalPosition == ordinalPosition && c.StyleIndex is not null)
                .GroupBy(c => c.StyleIndex)
                .Select(group =>
                    new
                    {
                        StyleIndex = group.Key,
                        TotalCount = group.Sum(sd => sd.CountOfItems)
                    })
                .OrderByDescending(x => x.TotalCount)
                .FirstOrDefault()
                ?.StyleIndex;
            ExcelFormattingType type = ExcelFormattingType.General;
            // Columns with no styled cells stay General.
            if (mostUsed is not null)
            {
                // The style index is a position in the stylesheet's CellFormats; a missing
                // stylesheet or number format falls back to ID 0, the General entry.
                var style = stylesheet?.CellFormats?.ElementAt((int)mostUsed.Value) as CellFormat;
                var numberFormatId = (uint)(style?.NumberFormatId ?? 0u);
                type = formatDictionary.FirstOrDefault(d => d.Value.Contains(numberFormatId)).Key;
            }
            return type;
        }

        /// <summary>
        /// Same counting as GetMostUsedFormatting, applied to the cell data type code.
        /// </summary>
        private static char GetMostUsedDataType(List<StyleData> columnFormats, short ordinalPosition)
        {
            var mostUsed = columnFormats
                .Where(c => c.OrdinalPosition == ordinalPosition && c.DataType is not null)
                .GroupBy(c => c.DataType)
                .Select(group =>
                    new
                    {
                        DataType = group.Key,
                        TotalCount = group.Sum(sd => sd.CountOfItems)
                    })
                .OrderByDescending(x => x.TotalCount)
                .FirstOrDefault()
                ?.DataType;
            // Columns with no recorded data type are treated as 's'.
            return mostUsed ?? 's';
        }

        /// <summary>
        /// Plain in-place type change; DuckDB converts existing text values, and any value that
        /// cannot be converted makes the whole statement fail.
        /// </summary>
        private bool TryTypeAndFailSilently(string columnName, string typeName)
        {
            var sql = $@"alter table {Utils.QuoteIdentifier(schemaName)}.{Utils.QuoteIdentifier(tableName)} 
alter {Utils.QuoteIdentifier(columnName)} TYPE {typeName};";
            return TryCastAndFailSilently(sql);
        }

        /// <summary>
        /// Runs the statement in its own transaction; on failure it is rolled back and false is
        /// returned, leaving the column unchanged.
        /// </summary>
        private bool TryCastAndFailSilently(string sqlStatement)
        {
            return duckDbExecutor.ExecuteCommand(sqlStatement, true);
        }
    }
}
