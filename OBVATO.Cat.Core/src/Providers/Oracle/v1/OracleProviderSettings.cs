using OBVATO.Cat.Core.Providers.Sql;

namespace OBVATO.Cat.Core.Providers.Oracle.v1
{
    /// <summary>
    /// Settings of the Oracle provider; the parser defaults the timeout to 0.
    /// </summary>
    public class OracleProviderSettings : ProviderSettings, ISqlProviderSettings
    {
        public string ConnectionString { get; set; } = default!;
        public int TimeoutInSeconds { get; set; }
    }
}
