/*
 * Writes each sheet's rows to DuckDB as batches arrive: the first batch of a sheet creates the
 * table from ColumnsProcessor's column list, and every batch is appended to the schema and table
 * remembered from the latest StartReadingSheet event. Columns must already be filled by
 * FirstRowRead before batch 1 arrives.
 */
using OBVATO.Cat.Core.DuckDbLoaderExcel.DataStructures;
using OBVATO.Cat.Core.DuckDbLoaderExcel.Events;

namespace OBVATO.Cat.Core.DuckDbLoaderExcel.Processors
{
    public class BatchDataProcessor
    {
        private readonly ColumnsProcessor columnsProcessor;
        private readonly DuckDbExecutor duckDbExecutor;
        private string schemaName;
        private string tableName;

        public BatchDataProcessor(EventAggregator eventAggregator, ColumnsProcessor columnsProcessor, DuckDbExecutor duckDbExecutor)
        {
            this.columnsProcessor = columnsProcessor;
            this.duckDbExecutor = duckDbExecutor;
            eventAggregator.Subscribe<BatchRead>(OnBatchRead);
            eventAggregator.Subscribe<StartReadingSheet>(started => { (schemaName, tableName) = (started.SchemaName, started.TableName); });
        }

        private void OnBatchRead(BatchRead read)
        {
            // Table creation is tied to batch number 1, so a sheet that never produces a batch
            // gets no table.
            if (read.BatchData.BatchNumber == 1)
            {
                var tableCreationSql = columnsProcessor.GetCreateTableStatement();
                duckDbExecutor.ExecuteCommand(tableCreationSql);
            }

            duckDbExecutor.InsertBatchRows(read.BatchData, columnsProcessor.Columns, schemaName, tableName);
        }
    }
}
