using System.Data.Common;
using DuckDB.NET.Data;
using OBVATO.Cat.Core.Providers.Exceptions;
using Serilog;

namespace OBVATO.Cat.Core.Providers.DuckDB
{
    /// <summary>
    /// Base of the file providers (Csv@2, Excel@2) whose files are loaded into the session's
    /// in-memory DuckDB, one schema per data source and one table per file or sheet. The query runs
    /// on the connection the thread prepared for the data source; with none (a probe outside a run)
    /// the provider opens an empty in-memory database of its own.
    /// </summary>
    public abstract class SessionDuckDbProvider : Provider
    {
        private const string InMemory = "DataSource=:memory:";

        private readonly object? preparedConnection;
        private DuckDBConnection? connection;
        private DuckDBCommand? command;
        private DbDataReader? dataReader;
        private bool[] needsConversion = [];

        protected SessionDuckDbProvider(ProviderSettings providerSettings, string context, object? preparedConnection, ILogger logger) : base(providerSettings, context, logger)
        {
            this.preparedConnection = preparedConnection;
        }

        protected abstract int TimeoutInSeconds { get; }

        public override string? ProbeQuery => "SELECT 'cat' AS cat";

        protected override void InitializeProtected()
        {
            if (preparedConnection != null)
            {
                logger.Debug("{context} - reusing the prepared DuckDB connection. Hash of the connection: {hash}", Context, preparedConnection.GetHashCode());
                // The prepared connection belongs to the thread; any other type is a wiring error.
                connection = preparedConnection as DuckDBConnection ?? throw new ProviderSettingsMissingException("The prepared connection is not a DuckDB connection.", Context);
            }
            else
            {
                logger.Debug("{context} - no prepared connection, opening an in-memory DuckDB database.", Context);
                connection = new DuckDBConnection(InMemory);
                connection.Open();
            }

            command = new DuckDBCommand
            {
                Connection = connection,
                CommandText = Settings.Query,
                CommandTimeout = TimeoutInSeconds
            };

            dataReader = DuckDbCancelTimer.ExecuteReader(command, TimeoutInSeconds, true);
            PopulateColumnsFromReader(dataReader);
            needsConversion = DuckDbValues.PrepareColumns(Columns);
        }

        protected override bool ReadProtected()
        {
            if (dataReader == null)
            {
                throw new ProviderNotInitializedException("Reader not initialized.", Context);
            }

            bool result = dataReader.Read();
            if (result)
            {
                dataReader.GetValues(CurrentData!);
                DuckDbValues.ConvertRow(CurrentData!, needsConversion, Columns);
            }

            return result;
        }

        /// <summary>
        /// The prepared connection stays open for the thread; only a connection of its own is closed.
        /// </summary>
        public override void Destroy()
        {
            dataReader?.Dispose();
            command?.Dispose();
            if (preparedConnection == null)
            {
                connection?.Dispose();
            }
        }
    }
}
