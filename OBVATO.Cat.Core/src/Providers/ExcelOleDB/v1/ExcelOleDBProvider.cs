using OBVATO.Cat.Core.Providers.Exceptions;
using OBVATO.Cat.Core.Providers.Sql;
using Serilog;
using System.Data.OleDb;
using System.Runtime.Versioning;

namespace OBVATO.Cat.Core.Providers.ExcelOleDB.v1
{
    /// <summary>
    /// Reads an Excel workbook through the ACE OLE DB provider; Windows only.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class ExcelOleDBProvider : SqlProvider<OleDbConnection>
    {
        public ExcelOleDBProvider(ProviderSettings providerSettings, string context, object? preparedConnection, ILogger logger) : base(providerSettings, context, preparedConnection, logger)
        {
        }

        private ExcelOleDBProviderSettings settings => Settings as ExcelOleDBProviderSettings ?? throw new ProviderSettingsMissingException(string.Empty, Context);

        /// <summary>
        /// The workbook as data source, with the extended properties (e.g. "EXCEL 12.0 XML;HDR=YES;").
        /// </summary>
        protected override string ConnectionString => new OleDbConnectionStringBuilder
        {
            Provider = "Microsoft.ACE.OLEDB.12.0",
            DataSource = settings.FilePath,
            ["Extended Properties"] = settings.ExtendedProperties ?? string.Empty
        }.ConnectionString;

        protected override int TimeoutInSeconds => settings.TimeoutInSeconds;

        protected override OleDbConnection CreateConnection(string connectionString) => new OleDbConnection(connectionString);
    }
}
