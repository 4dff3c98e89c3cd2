using OBVATO.Cat.Core.Providers.Exceptions;
using OBVATO.Cat.Core.Providers.Sql;
using Serilog;
using System.Data.OleDb;
using System.Runtime.Versioning;

namespace OBVATO.Cat.Core.Providers.CsvOleDB.v1
{
    /// <summary>
    /// Reads the CSV files of one folder (each file a table) through the ACE OLE DB text driver;
    /// Windows only.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class CsvOleDBProvider : SqlProvider<OleDbConnection>
    {
        public CsvOleDBProvider(ProviderSettings providerSettings, string context, object? preparedConnection, ILogger logger) : base(providerSettings, context, preparedConnection, logger)
        {
        }

        private CsvOleDBProviderSettings settings => Settings as CsvOleDBProviderSettings ?? throw new ProviderSettingsMissingException(string.Empty, Context);

        /// <summary>
        /// The folder as data source, with the extended properties (e.g. "Text;HDR=YES;FMT=Delimited;").
        /// </summary>
        protected override string ConnectionString => new OleDbConnectionStringBuilder
        {
            Provider = "Microsoft.ACE.OLEDB.12.0",
            DataSource = settings.Directory,
            ["Extended Properties"] = settings.ExtendedProperties ?? string.Empty
        }.ConnectionString;

        protected override int TimeoutInSeconds => settings.TimeoutInSeconds;

        protected override OleDbConnection CreateConnection(string connectionString) => new OleDbConnection(connectionString);
    }
}
