using System.Data.Odbc;
using OBVATO.Cat.Core.Providers.Sql;
using Serilog;

namespace OBVATO.Cat.Core.Providers.Odbc.v1
{
    /// <summary>
    /// Reads a query through an ODBC driver named in the connection string.
    /// </summary>
    public class OdbcProvider : SqlProvider<OdbcConnection>
    {
        public OdbcProvider(ProviderSettings providerSettings, string context, object? preparedConnection, ILogger logger) : base(providerSettings, context, preparedConnection, logger)
        {
        }

        protected override OdbcConnection CreateConnection(string connectionString) => new OdbcConnection(connectionString);
    }
}
