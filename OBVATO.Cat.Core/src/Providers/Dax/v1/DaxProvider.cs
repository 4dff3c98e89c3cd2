using OBVATO.Cat.Core.Providers.Sql;
using Serilog;
using System.Data.OleDb;
using System.Runtime.Versioning;

namespace OBVATO.Cat.Core.Providers.Dax.v1
{
    /// <summary>
    /// Reads a DAX query from an Analysis Services model through OLE DB (MSOLAP); Windows only.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class DaxProvider : SqlProvider<OleDbConnection>
    {
        public DaxProvider(ProviderSettings providerSettings, string context, object? preparedConnection, ILogger logger) : base(providerSettings, context, preparedConnection, logger)
        {
        }

        public override string? ProbeQuery => "EVALUATE ROW(\"cat\", \"cat\")";

        protected override OleDbConnection CreateConnection(string connectionString) => new OleDbConnection(connectionString);
    }
}
