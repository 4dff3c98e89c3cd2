/*
 * Writes rows to the Test.TestResultDetail table using SqlBulkCopy. Each row is stored as one JSON
 * object keyed by column name. Rows build up in a buffer that is sent when it reaches 1000
 * entries. The caller must call Flush for any remaining rows before Dispose closes the bulk copy.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Data;

using Microsoft.Data.SqlClient;

namespace OBVATO.Cat.Core.Expectations.SetIsEmpty.Utils;
public class SetIsEmptyBulkInserter : IDisposable
{   
    readonly SqlBulkCopy bulkCopy;
    readonly string[] columnNames;
    /// <summary>
    /// The buffer's initial capacity equals bufferSize (1000), because the static field is
    /// initialized before any instance exists.
    /// </summary>
    readonly List<object[]> buffer = new (bufferSize);
    readonly JsonSerializerOptions jsonSerializerOptions;
    
    static int bufferSize = 1000;

    public SetIsEmptyBulkInserter(string connectionString, string[] columnNames)
    {
        this.columnNames = columnNames;

        // The connection string alone is given, so SqlBulkCopy opens and manages its own
        // connection.
        bulkCopy = new SqlBulkCopy(connectionString)
        {
            DestinationTableName = "Test.TestResultDetail"
        };

        // Only the first DataTable column, RowData, is mapped, and it goes to the first column of
        // the destination table.
        bulkCopy.ColumnMappings.Add(0, 0);

        bulkCopy.BatchSize = bufferSize;

        jsonSerializerOptions = new JsonSerializerOptions
        {
            WriteIndented = false,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };
    }

    public void InsertRow(object[] values)
    {
        buffer.Add(values);

        // The buffer is sent at exactly 1000 rows; a partial buffer waits for an explicit Flush.
        if (buffer.Count == bufferSize)
        {
            Flush();
        }
    }

    string RowToJson(object[] rowData)
    {
        var rowDictionary = new Dictionary<string, object>();

        // Pairs names with values by position, so each row must have at least as many values as
        // there are column names.
        for (int i = 0; i < columnNames.Length; i++)
        {
            rowDictionary[columnNames[i]] = rowData[i];
        }

        return JsonSerializer.Serialize(rowDictionary, jsonSerializerOptions);
    }

    public void Flush()
    {
        // Each flush builds a new single-column table holding one JSON string per buffered row.
        var dataTable = new DataTable();
        dataTable.Columns.Add("RowData", typeof(object));

        foreach (var rowData in buffer)
        {
            string jsonString = RowToJson(rowData);
            dataTable.Rows.Add(new object[] { jsonString });
        }

        bulkCopy.WriteToServer(dataTable);

        // The buffer is cleared only after the write returns; if the write throws, the rows stay
        // buffered.
        buffer.Clear();
    }

    public void Dispose()
    {
        bulkCopy.Close();
    }
}
