/*
 * Event carrying a sheet's first row and whether it is treated as a header.
 */
namespace OBVATO.Cat.Core.DuckDbLoaderExcel.Events;

public record FirstRowRead(string[] Row, bool IsHeader, string SheetName);
