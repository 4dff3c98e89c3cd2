/*
 * Keeps connections in two in-memory lists, one keyed by a connection ID and one keyed by data
 * source name plus ConnectionSlot. Every add and lookup takes a lock on the instance, so the lists
 * are never read while another caller is appending. A lookup returns the connection of the first
 * entry added for that key, or null when nothing matches. A later entry with the same key is kept
 * but never returned. Nothing here removes, closes or disposes a connection; the owner of each
 * connection must release it.
 */
using Serilog;

namespace OBVATO.Cat.Core.Executors;

public class ConnectionManager : IConnectionManager
{
    private readonly ILogger logger;
    /// <summary>
    /// Entries are only appended. Lookups scan linearly and take the first match.
    /// </summary>
    private readonly List<PerThreadConnectionEntry> perThreadConnections = [];
    private readonly List<ConnectionManagerEntry> entries = [];

    public ConnectionManager(ILogger logger)
    {
        this.logger = logger;
    }

    public void AddPerThreadConnection(string connectionID, object connection)
    {
        logger.Debug("Connection manager: adding a 'per-thread' connection {connectionID}", connectionID);
        lock (this)
        {
            this.perThreadConnections.Add(new PerThreadConnectionEntry(connectionID, connection));
        }
    }

    public void AddPerThreadAndDataSourceConnection(string dataSourceName, ConnectionSlot slot, object connection)
    {
        // Only the connection's hash code is logged, so entries can be matched up in the log. A
        // null connection would throw here, before anything is added.
        this.logger.Debug("Connection manager: adding a connection for data source {dataSource}, slot {slot}, connectin hash {connectionHash}.", dataSourceName, slot, connection.GetHashCode());
        lock (this)
        {
            this.entries.Add(new ConnectionManagerEntry(dataSourceName, slot, connection));
        }
    }

    public object? GetPerThreadConnection(string connectionID)
    {
        lock (this)
        {
            // The ID comparison is ordinal and case-sensitive. For example, "DuckDB" and "duckdb"
            // are different keys.
            return this.perThreadConnections.FirstOrDefault(e => e.ConnectionID == connectionID)?.Connection;
        }
    }

    public object? GetPerThreadAndDataSourceConnection(string dataSourceName, ConnectionSlot slot)
    {
        lock (this)
        {
            // Both the name and the slot must match. A source registered only under FirstQuery
            // yields null when asked for its Output slot.
            return this.entries.FirstOrDefault(e => e.DataSourceName == dataSourceName && e.Slot == slot)?.Connection;
        }
    }
}


internal record PerThreadConnectionEntry(string ConnectionID, object Connection);


public class ConnectionManagerEntry
{
    public ConnectionManagerEntry(string dataSourceName, ConnectionSlot slot, object connection)
    {
        this.DataSourceName = dataSourceName;
        this.Slot = slot;
        this.Connection = connection;
    }

    public string DataSourceName { get; }
    public ConnectionSlot Slot { get; }
    /// <summary>
    /// Declared nullable, although the constructor parameter is non-nullable object.
    /// </summary>
    public object? Connection { get; }
    
    public override string ToString()
    {
        return $"{this.DataSourceName}, {this.Slot}, {this.Connection?.GetHashCode()}";
    }
}
