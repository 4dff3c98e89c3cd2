using System.Data.Common;
using System.Data.Odbc;
using DuckDB.NET.Data;
using MySqlConnector;
using Npgsql;

namespace OBVATO.Cat.Tests.Providers;

/// <summary>
/// A table of fruit with a name of its own, created for one test on the database of one provider
/// (the servers .ci/services starts; for Databricks@1 a DuckDB file of its own) and dropped on
/// Dispose. <see cref="ConnectionString"/> is the one a project gives the provider.
/// </summary>
public sealed class TestTable : IDisposable
{
    /// <summary>
    /// The rows every table holds: id, name, amount (one NULL), day, taken.
    /// </summary>
    public static readonly object?[][] Rows =
    [
        [1, "apple", 1.50m, new DateOnly(2024, 1, 31), new DateTime(2024, 1, 31, 10, 15, 30)],
        [2, "banana", 0.25m, new DateOnly(2024, 2, 29), new DateTime(2024, 2, 29, 23, 59, 59)],
        [3, "cherry", null, new DateOnly(2024, 12, 24), new DateTime(2024, 12, 24, 0, 0, 1)],
    ];

    public static readonly string[] Columns = ["id", "name", "amount", "day", "taken"];

    /// <summary>
    /// The columns in the order of <see cref="Columns"/>, for a query's select list.
    /// </summary>
    public static string SelectList => string.Join(", ", Columns);

    private readonly string provider;
    private readonly string? duckDbFile;

    public TestTable(string provider)
    {
        this.provider = provider;
        Name = $"cat_{Guid.NewGuid():N}";
        if (provider == "Databricks@1")
        {
            duckDbFile = Path.Combine(Directory.CreateTempSubdirectory("cat-databricks-").FullName, "cat.duckdb");
        }

        ConnectionString = provider switch
        {
            "Postgres@1" => Support.Cat.Variable("CAT_TEST_POSTGRES"),
            "MySql@1" => Support.Cat.Variable("CAT_TEST_MYSQL"),
            "Odbc@1" => Support.Cat.Variable("CAT_TEST_ODBC"),
            "Databricks@1" => $"path={duckDbFile}",
            _ => throw new ArgumentOutOfRangeException(nameof(provider), provider, null),
        };

        using (DbConnection connection = Open())
        {
            Execute(connection, $"CREATE TABLE {Name} (id INTEGER, name VARCHAR(20), amount DECIMAL(10,2), day DATE, taken TIMESTAMP)");
            try
            {
                foreach (object?[] row in Rows)
                {
                    string placeholders = string.Join(", ", row.Select((_, i) => Placeholder(i)));
                    Execute(connection, $"INSERT INTO {Name} ({SelectList}) VALUES ({placeholders})", row);
                }
            }
            catch
            {
                Execute(connection, $"DROP TABLE {Name}");
                throw;
            }
        }
    }

    public string Name { get; }

    public string ConnectionString { get; }

    /// <summary>
    /// A connection string the server refuses (a wrong password; for DuckDB a file in a folder
    /// that does not exist), and a part of the message the server answers it with.
    /// </summary>
    public static (string ConnectionString, string Message) Bad(string provider) => provider switch
    {
        "Postgres@1" => (Replace(Support.Cat.Variable("CAT_TEST_POSTGRES"), "Password=cat", "Password=wrong"), "password authentication failed for user \"cat\""),
        "MySql@1" => (Replace(Support.Cat.Variable("CAT_TEST_MYSQL"), "Password=cat", "Password=wrong"), "Access denied for user 'cat'"),
        "Odbc@1" => (Replace(Support.Cat.Variable("CAT_TEST_ODBC"), "Pwd=cat", "Pwd=wrong"), "password authentication failed for user \"cat\""),
        "Databricks@1" => ($"path={Path.Combine(Path.GetTempPath(), $"cat-missing-{Guid.NewGuid():N}", "cat.duckdb")}", "Cannot open file"),
        _ => throw new ArgumentOutOfRangeException(nameof(provider), provider, null),
    };

    public void Dispose()
    {
        using (DbConnection connection = Open())
        {
            Execute(connection, $"DROP TABLE {Name}");
        }

        if (duckDbFile != null)
        {
            Directory.Delete(Path.GetDirectoryName(duckDbFile)!, recursive: true);
        }
    }

    private DbConnection Open()
    {
        DbConnection connection = provider switch
        {
            "Postgres@1" => new NpgsqlConnection(ConnectionString),
            "MySql@1" => new MySqlConnection(ConnectionString),
            "Odbc@1" => new OdbcConnection(ConnectionString),
            _ => new DuckDBConnection($"Data Source={duckDbFile}"),
        };
        connection.Open();
        return connection;
    }

    private string Placeholder(int index) => provider is "Postgres@1" or "MySql@1" ? $"@p{index}" : "?";

    private void Execute(DbConnection connection, string sql, params object?[] values)
    {
        using DbCommand command = connection.CreateCommand();
        command.CommandText = sql;
        for (int i = 0; i < values.Length; i++)
        {
            DbParameter parameter = command.CreateParameter();
            if (provider is "Postgres@1" or "MySql@1")
            {
                parameter.ParameterName = $"@p{i}";
            }

            // Not every client takes DateOnly; all take the date as a DateTime.
            parameter.Value = values[i] switch
            {
                null => DBNull.Value,
                DateOnly day => day.ToDateTime(TimeOnly.MinValue),
                object value => value,
            };
            command.Parameters.Add(parameter);
        }

        command.ExecuteNonQuery();
    }

    private static string Replace(string text, string oldValue, string newValue) =>
        text.Contains(oldValue) ? text.Replace(oldValue, newValue) : throw new InvalidOperationException($"'{oldValue}' is not in the connection string.");
}
