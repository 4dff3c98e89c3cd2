/*
 * Event reporting a sheet fully read, with its target table, schema and row count.
 */
namespace OBVATO.Cat.Core.DuckDbLoaderExcel.Events;

public record FinishedReadingSheet(
    string SheetName,
    string TableName,
    string SchemaName,
    int NumberOfDataRows,
    string FileName,
    string FilePath);
