using OBVATO.Cat.Core.Providers.DuckDB;
using OBVATO.Cat.Core.Providers.Exceptions;
using Serilog;

namespace OBVATO.Cat.Core.Providers.Csv.v2
{
    /// <summary>
    /// Queries CSV files loaded into the session's DuckDB: the data source is a schema and each file
    /// a table named after the file.
    /// </summary>
    public class CsvProvider : SessionDuckDbProvider
    {
        public CsvProvider(ProviderSettings providerSettings, string context, object? preparedConnection, ILogger logger) : base(providerSettings, context, preparedConnection, logger)
        {
        }

        private CsvProviderSettings settings => Settings as CsvProviderSettings ?? throw new ProviderSettingsMissingException(string.Empty, Context);

        protected override int TimeoutInSeconds => settings.TimeoutInSeconds;
    }
}
