using OBVATO.Cat.Core.Providers.DuckDB;
using OBVATO.Cat.Core.Providers.Exceptions;
using Serilog;

namespace OBVATO.Cat.Core.Providers.Excel.v2
{
    /// <summary>
    /// Queries an Excel workbook loaded into the session's DuckDB: the data source is a schema and
    /// each sheet a table.
    /// </summary>
    public class ExcelProvider : SessionDuckDbProvider
    {
        public ExcelProvider(ProviderSettings providerSettings, string context, object? preparedConnection, ILogger logger) : base(providerSettings, context, preparedConnection, logger)
        {
        }

        private ExcelProviderSettings settings => Settings as ExcelProviderSettings ?? throw new ProviderSettingsMissingException(string.Empty, Context);

        protected override int TimeoutInSeconds => settings.TimeoutInSeconds;
    }
}
