using OBVATO.Cat.Core.Exceptions;
using DuckDB.NET.Data;

namespace OBVATO.Cat.Core.Outputs.DuckDB.v1;

/// <summary>
/// Turns the opaque engine errors the DuckDB output can raise into CAT errors that name the
/// likely cause.
/// </summary>
public static class DuckDBOutputErrors
{
    /// <summary>
    /// Only the read-only attach error is replaced; any other DuckDBException is returned unchanged
    /// so the caller rethrows it as is.
    /// </summary>
    public static Exception Wrap(DuckDBException ex, string dataSourceName)
    {
        // Matched on message text with ordinal comparison, since the check depends only on the
        // wording.
        if (!ex.Message.Contains("attached in read-only mode", StringComparison.Ordinal))
        {
            return ex;
        }

        // The original exception is kept as the inner exception.
        return new CatException(
            $"Cannot write test results into the DuckDB database of data source '{dataSourceName}': it is open read-only. An output needs to write: remove access_mode=READ_ONLY from that data source's connection string, or give the output a data source of its own on the same file without it. If the string is already read-write, something else in this CAT process held the file read-only when the run started - a query on it; run again.",
            "DuckDB output: the database is open read-only.",
            ex);
    }
}
