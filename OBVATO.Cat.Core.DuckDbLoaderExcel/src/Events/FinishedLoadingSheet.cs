/*
 * Event reporting a sheet loaded into a schema table, with row count and duration.
 */
namespace OBVATO.Cat.Core.DuckDbLoaderExcel.Events;

public record FinishedLoadingSheet(
    string SheetName,
    string TableName,
    string SchemaName,
    int NumberOfDataRows,
    string FileName,
    string FilePath,
    TimeSpan Duration);
