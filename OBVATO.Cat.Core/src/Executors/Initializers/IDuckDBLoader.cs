/*
 * Wraps a DuckDBConnection that loads Excel sheets or CSV files into a named schema and runs
 * scalar commands. For LoadExcelSheet, sheetNames defaults to null, headers defaults to true, and
 * the other flags default to false. CleanUp is a separate call.
 */
using DuckDB.NET.Data;

namespace OBVATO.Cat.Core.Executors.Initializers;

public interface IDuckDBLoader
{
    public void LoadExcelSheet(string filePath, string schemaName, IEnumerable<string> sheetNames = null, bool headers = true, bool normalizeColumnNames = false, bool normalizeTableNames = false, bool allVarchars = false);
    public void LoadCsvFile(string filePath, string schemaName, string tableName, string settings);
    public object? ExecuteScalar(string commandText);

    public DuckDBConnection Connection { get; } 

    public void CleanUp();
}
