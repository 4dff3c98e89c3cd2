using OBVATO.Cat.Core.Providers.Sql;

namespace OBVATO.Cat.Core.Providers.Postgres.v1
{
    /// <summary>
    /// Settings of the PostgreSQL provider; the parser defaults the timeout to 0.
    /// </summary>
    public class PostgresProviderSettings : ProviderSettings, ISqlProviderSettings
    {
        public string ConnectionString { get; set; } = default!;
        public int TimeoutInSeconds { get; set; }
    }
}
