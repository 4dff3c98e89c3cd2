/*
 * Maps a provider name and version to the initializer type that prepares its connections; Excel
 * and Csv share the DuckDB initializer.
 */
namespace OBVATO.Cat.Core.Executors.Initializers;

public static class ProviderInitializerMapper
{
    private static readonly Dictionary<string, Type> typeMappings = new Dictionary<string, Type>
    {
        { "SqlServer@1".ToLower(), typeof(SqlServerInitializer) },
        { "SqlServer@2".ToLower(), typeof(SqlServer2Initializer) },
        { "Dax@1".ToLower(), typeof(DaxInitializer) },
        { "PowerBI@2".ToLower(), typeof(PowerBI2Initializer) },
        { "Excel@2".ToLower(), typeof(DuckDbInitializer) },
        { "Csv@2".ToLower(), typeof(DuckDbInitializer) },
        { "Oracle@1".ToLower(), typeof(OracleInitializer) },
        { "Postgres@1".ToLower(), typeof(PostgresInitializer) },
        { "Snowflake@1".ToLower(), typeof(SnowflakeInitializer) }
    };

    /// <summary>
    /// Lookup ignores case because both the keys and the input are lowercased, so "ORACLE@1" finds
    /// OracleInitializer. The version must still match: "Oracle@2" gives null, and a null provider
    /// throws from ToLower.
    /// </summary>
    public static Type? GetInitializerForProvider(string provider)
    {
        if (!typeMappings.ContainsKey(provider.ToLower()))
        {
            return null;
        }
        return typeMappings[provider.ToLower()];
    }
}
