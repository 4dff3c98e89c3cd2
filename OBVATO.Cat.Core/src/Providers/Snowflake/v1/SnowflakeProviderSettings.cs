using OBVATO.Cat.Core.Providers.Sql;

namespace OBVATO.Cat.Core.Providers.Snowflake.v1
{
    /// <summary>
    /// Settings of the Snowflake provider; the parser defaults the timeout to 0.
    /// </summary>
    public class SnowflakeProviderSettings : ProviderSettings, ISqlProviderSettings
    {
        public string ConnectionString { get; set; } = default!;
        public int TimeoutInSeconds { get; set; }
    }
}
