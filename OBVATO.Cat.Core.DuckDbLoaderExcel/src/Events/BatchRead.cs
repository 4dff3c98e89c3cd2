/*
 * Event carrying one batch of read data together with the sheet, file name and path it came from;
 * only BatchData is fixed after construction.
 */
using OBVATO.Cat.Core.DuckDbLoaderExcel.DataStructures;

namespace OBVATO.Cat.Core.DuckDbLoaderExcel.Events;

public class BatchRead(
    BatchData batchData,
    string sheetName,
    string fileName,
    string filePath)
{
    public BatchData BatchData { get; } = batchData;
    public string FileName { get; set; } = fileName;
    public string FilePath { get; set; } = filePath;
    public string SheetName { get; set; } = sheetName;
}
