/*
 * Maps a provider key such as "SqlServer@2" to the database output class that handles it; case is
 * ignored, and any unknown key throws CatException.
 */
using OBVATO.Cat.Core.Exceptions;
using OBVATO.Cat.Core.Outputs.DuckDB.v1;
using OBVATO.Cat.Core.Outputs.Oracle.v1;
using OBVATO.Cat.Core.Outputs.Postgres.v1;
using OBVATO.Cat.Core.Outputs.SqlServer.v1;

namespace OBVATO.Cat.Core.Outputs;

public static class DatabaseOutputTypeMapper
{
    public static Type GetOutputType(string providerNameAndVersion)
    {
        // Both SQL Server versions use classes named SqlServerOutput in different namespaces, so
        // version 2 is written fully qualified.
        return providerNameAndVersion.ToLower()
        switch
        {
            "sqlserver@1" => typeof(SqlServerOutput),
            "sqlserver@2" => typeof(OBVATO.Cat.Core.Outputs.SqlServer.v2.SqlServerOutput),
            "oracle@1" => typeof(OracleOutput),
            "postgres@1" => typeof(PostgresOutput),
            "duckdb@1" => typeof(DuckDBOutput),
            _ => throw new CatException($"You want to save test results into a  database using provider {providerNameAndVersion}. \nThis is not yet implemented.")
        };
    }
}
