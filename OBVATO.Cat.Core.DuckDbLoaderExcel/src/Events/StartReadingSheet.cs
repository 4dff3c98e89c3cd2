/*
 * Event announcing a sheet about to be read, with its target table, schema and OpenXML stylesheet.
 */
using DocumentFormat.OpenXml.Spreadsheet;

namespace OBVATO.Cat.Core.DuckDbLoaderExcel.Events;

public record StartReadingSheet(
    string SheetName, 
    string TableName, 
    string SchemaName, 
    Stylesheet Stylesheet,
    string FileName,
    string FilePath);
