/*
 * Event naming a sheet, and its file, that was found to be empty.
 */
namespace OBVATO.Cat.Core.DuckDbLoaderExcel.Events;

public record SheetIsEmpty(
    string SheetName,
    string FileName,
    string FilePath);
