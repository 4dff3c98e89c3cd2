/*
 * Runs SQL against one DuckDB connection that it opens on construction. ExecuteCommand wraps a
 * single statement in a transaction and either rethrows failures or reports them as false, which
 * ColumnsProcessor relies on to try type casts. Row loading goes through DuckDB's appender inside
 * a transaction, writing every value as text or NULL to match the VARCHAR columns created
 * beforehand.
 */
using DuckDB.NET.Data;
using OBVATO.Cat.Core.DuckDbLoaderExcel.DataStructures;
using OBVATO.Cat.Core.DuckDbLoaderExcel.Events;
using System.Data;
using ColumnInfo = OBVATO.Cat.Core.DuckDbLoaderExcel.DataStructures.ColumnInfo;

namespace OBVATO.Cat.Core.DuckDbLoaderExcel.Processors
{
    public class DuckDbExecutor
    {
        /// <summary>
        /// Shared by every command and append; all work runs on this one connection.
        /// </summary>
        private DuckDBConnection Connection { get; set; }

        public DuckDbExecutor(DuckDBConnection connection, EventAggregator eventAggregator)
        {
            this.Connection = connection;
            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();
            }
        }
        /// <summary>
        /// Creates and opens its own connection from the connection string.
        /// </summary>
        public DuckDbExecutor(string connectionString, EventAggregator eventAggregator)
        {
            Connection = new DuckDBConnection(connectionString);
            Connection.Open();
        }

        /// <summary>
        /// Commits on success and returns true; on any exception the transaction is rolled back,
        /// then the exception is rethrown unless failSilently is set, in which case false is
        /// returned.
        /// </summary>
        public bool ExecuteCommand(string commandText, bool failSilently = false)
        {
            using var transaction = Connection.BeginTransaction();
            try
            {
                using var command = new DuckDBCommand(commandText, Connection);
                command.Transaction = transaction;
                command.ExecuteNonQuery();
                transaction.Commit();
                return true;
            }
            catch
            {
                RollbackIfStillOpen(transaction);
                if (failSilently)
                {
                    return false;
                }

                throw;
            }
        }

        /// <summary>
        /// Rollback can throw InvalidOperationException when the transaction is already finished;
        /// that case is ignored so the original exception is the one that surfaces.
        /// </summary>
        private static void RollbackIfStillOpen(DuckDBTransaction transaction)
        {
            try
            {
                transaction.Rollback();
            }
            catch (InvalidOperationException)
            {
            }
        }

        public void InsertBatchRows(BatchData batchData, IEnumerable<ColumnInfo> columns, string schemaName, string tableName)
        {
            AppendToTable(batchData, columns, schemaName, tableName);
        }

        /// <summary>
        /// Appends all rows of a batch in one transaction, so a failure rolls back the whole batch
        /// rather than part of it.
        /// </summary>
        private void AppendToTable(BatchData batchData, IEnumerable<ColumnInfo> columns, string schemaName, string tableName)
        {
            using var transaction = Connection.BeginTransaction();
            try
            {
                using var appender = Connection.CreateAppender(schemaName, tableName);

                foreach (var row in batchData.Rows)
                {
                    var databaseRow = appender.CreateRow();
                    // Values are read by column position, so each row needs at least as many
                    // entries as there are columns.
                    for (short rowIndex = 0; rowIndex < columns.Count(); rowIndex++)
                    {
                        var text = row[rowIndex];
                        // Empty or whitespace-only cells become NULL; every other value is
                        // appended as text.
                        if (string.IsNullOrWhiteSpace(text))
                        {
                            databaseRow.AppendNullValue();
                        }
                        else
                        {
                            databaseRow.AppendValue(text);
                        }
                    }

                    databaseRow.EndRow();
                }

                // Disposing the appender flushes the appended rows, so it must happen before the
                // commit; after a failure, the using declaration disposes it.
                appender.Dispose();
                transaction.Commit();
            }
            catch
            {
                RollbackIfStillOpen(transaction);
                throw;
            }
        }
    }
}
