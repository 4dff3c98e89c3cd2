/*
 * Declares storage for connections held as plain objects under two kinds of key: a connection ID,
 * or a data-source name paired with a ConnectionSlot. Both getters return a nullable object, so
 * callers cast the result back to the type they stored.
 */
namespace OBVATO.Cat.Core.Executors;

public interface IConnectionManager
{
    void AddPerThreadConnection(string connectionID, object connection);
    void AddPerThreadAndDataSourceConnection(string dataSourceName,ConnectionSlot slot, object connection);

    object? GetPerThreadConnection(string connectionID);

    object? GetPerThreadAndDataSourceConnection(string dataSourceName, ConnectionSlot slot );
}
