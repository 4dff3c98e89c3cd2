/*
 * Loads worksheets from a workbook file into DuckDB tables by wiring a reader and several
 * processors onto one shared event aggregator. The WorkbookReader publishes sheet, row, format and
 * batch events; ColumnsProcessor builds column names and later changes column types,
 * BatchDataProcessor creates tables and appends rows, and DuckDbExecutor runs the SQL. The loader
 * only starts the reader and re-raises four of the aggregator's events as ordinary .NET events for
 * callers.
 */
using DuckDB.NET.Data;
using OBVATO.Cat.Core.DuckDbLoaderExcel.Events;
using OBVATO.Cat.Core.DuckDbLoaderExcel.Processors;
using OBVATO.Cat.Core.DuckDbLoaderExcel.Readers;
using System.Collections.Generic;

namespace OBVATO.Cat.Core.DuckDbLoaderExcel
{
    public class DuckDbExcelLoader
    {
        /// <summary>
        /// Single aggregator passed to every component, so events published by the reader reach all
        /// processors and this loader's re-raising handlers.
        /// </summary>
        private readonly EventAggregator _eventAggregator;
        private readonly WorkbookReader _workbookReader;
        private readonly DuckDbExecutor _duckDbExecutor;
        private readonly ColumnsProcessor _columnsProcessor;
        private readonly BatchDataProcessor _batchDataProcessor;

        public event EventHandler<StartReadingSheet> StartReadingSheet;
        public event EventHandler<FinishedLoadingSheet> FinishedLoadingSheet;
        public event EventHandler<SheetIsEmpty> SheetIsEmpty;
        public event EventHandler<BatchRead> BatchRead;

        private DuckDbExcelLoaderSettings settings;

        /// <summary>
        /// Opens a new connection from the string; a null settings argument falls back to the
        /// defaults. ColumnsProcessor must be built before BatchDataProcessor because the latter
        /// receives it.
        /// </summary>
        public DuckDbExcelLoader(string connectionString, DuckDbExcelLoaderSettings settings = null)
        {
            this.settings = settings ?? new DuckDbExcelLoaderSettings();

            _eventAggregator = new EventAggregator();
            _workbookReader = new WorkbookReader(_eventAggregator);
            _duckDbExecutor = new DuckDbExecutor(connectionString, _eventAggregator);
            _columnsProcessor = new ColumnsProcessor(_eventAggregator, this.settings, _duckDbExecutor);
            _batchDataProcessor = new BatchDataProcessor(_eventAggregator, _columnsProcessor, _duckDbExecutor);

            SetupEvents();
        }

        /// <summary>
        /// Reuses the caller's connection, which DuckDbExecutor opens if it is not already open.
        /// </summary>
        public DuckDbExcelLoader(DuckDBConnection connection, DuckDbExcelLoaderSettings settings = null)
        {
            this.settings = settings ?? new DuckDbExcelLoaderSettings();

            _eventAggregator = new EventAggregator();
            _workbookReader = new WorkbookReader(_eventAggregator);
            _duckDbExecutor = new DuckDbExecutor(connection, _eventAggregator);
            _columnsProcessor = new ColumnsProcessor(_eventAggregator, this.settings, _duckDbExecutor);
            _batchDataProcessor = new BatchDataProcessor(_eventAggregator, _columnsProcessor, _duckDbExecutor);

            SetupEvents();
        }

        /// <summary>
        /// All table creation, inserts and type changes happen inside this call, through the events
        /// the reader publishes.
        /// </summary>
        public void LoadExcelToDuckDB(string xlsxPath, IEnumerable<string> sheetNames = null)
        {
            _workbookReader.ReadSheets(xlsxPath, sheetNames, settings);
        }

        /// <summary>
        /// Forwards aggregator events to the public events with this loader as sender; the
        /// null-conditional call makes raising safe when no caller has subscribed.
        /// </summary>
        private void SetupEvents()
        {
            _eventAggregator.Subscribe<StartReadingSheet>(c => StartReadingSheet?.Invoke(this, c));
            _eventAggregator.Subscribe<FinishedLoadingSheet>(c => FinishedLoadingSheet?.Invoke(this, c));
            _eventAggregator.Subscribe<SheetIsEmpty>(c => SheetIsEmpty?.Invoke(this, c));
            _eventAggregator.Subscribe<BatchRead>(c => BatchRead?.Invoke(this, c));

        }
    }
}
