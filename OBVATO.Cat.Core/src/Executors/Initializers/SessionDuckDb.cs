using System.Data.Common;
using DuckDB.NET.Data;
using OBVATO.Cat.Core.Projects;
using OBVATO.Cat.Core.Utils.FilePathResolver;
using Serilog;

namespace OBVATO.Cat.Core.Executors.Initializers;

/// <summary>
/// The session's shared in-memory DuckDB database: one per CAT session, holding every local file
/// data source loaded as its own schema.
///
/// The database lives as long as the connections on it. It is owned by one connection created with
/// <c>DataSource=:memory:</c>; each run holds a connection of its own through <see cref="BeginRun"/>,
/// and <see cref="OpenConnection"/> hands out an opened duplicate onto the same database.
///
/// Files are read by <see cref="LoadSources"/>, which skips a source whose fingerprint is unchanged.
/// The database stays open between runs; the owning connection is closed by <see cref="Dispose"/>.
/// </summary>
public sealed class SessionDuckDb : IDisposable
{
  /// <summary>An in-memory database that lives exactly as long as the connections on it.</summary>
  private const string InMemory = "DataSource=:memory:";

  private readonly ILogger logger;
  private readonly Guid sessionId;

  /// <summary>Guards the owning connection, the run connections and the registry.</summary>
  private readonly object stateLock = new();

  /// <summary>The file data sources already loaded into this database, keyed by schema name.</summary>
  private readonly Dictionary<string, SourceFingerprint> registry = new(StringComparer.OrdinalIgnoreCase);

  /// <summary>The connections held by runs that have begun and not yet ended.</summary>
  private readonly List<DuckDBConnection> runConnections = [];

  /// <summary>Single-flight for the load pass: a pass runs to completion before another may begin.</summary>
  public object LoadLock { get; } = new();

  /// <summary>
  /// Generated once per instance, so log lines from different session databases can be told apart.
  /// </summary>
  public Guid DatabaseId { get; } = Guid.NewGuid();

  /// <summary>The live in-memory database; created lazily and never closed between runs.</summary>
  private DuckDBConnection owningConnection;

  /// <summary>
  /// Once set, EnsureOpen never reopens the owning connection. Only run connections can keep the
  /// database alive after that.
  /// </summary>
  private bool disposed;

  public SessionDuckDb(ILogger logger, Guid sessionId)
  {
    // The logger and session id are used only to tag log lines; they do not affect how the
    // database behaves.
    this.logger = logger;
    this.sessionId = sessionId;
  }

  public bool IsOpen
  {
    get
    {
      lock (stateLock)
      {
        // Reports false after Dispose, even while runs still hold connections onto the database.
        return owningConnection != null;
      }
    }
  }

  public IReadOnlyCollection<string> LoadedSources
  {
    get
    {
      lock (stateLock)
      {
        // Returns a copy taken under the lock, so callers can enumerate it while a load pass adds
        // or removes entries.
        return registry.Keys.ToList();
      }
    }
  }

  /// <summary>Opens the database unless it is already open or this instance is disposed.</summary>
  public void EnsureOpen()
  {
    lock (stateLock)
    {
      // After Dispose this returns without opening anything; BeginRun and OpenConnection then fall
      // back to a run's connection.
      if (disposed || owningConnection != null)
      {
        return;
      }

      logger.Information("Opening the shared in-memory DuckDB database {databaseId} for CAT session {sessionId}.", DatabaseId, sessionId);

      DuckDBConnection connection = new(InMemory);
      connection.Open();
      owningConnection = connection;
    }
  }

  /// <summary>
  /// Hands out an opened duplicate of the owning connection, or of a run's connection once the
  /// owning connection is closed.
  /// </summary>
  public DuckDBConnection OpenConnection()
  {
    lock (stateLock)
    {
      // Falling back to a run's connection keeps duplicates on the same database after Dispose has
      // closed the owning connection.
      DuckDBConnection connection = owningConnection
        ?? runConnections.FirstOrDefault()
        ?? throw new InvalidOperationException("The session's DuckDB database is closed.");

      return Duplicate(connection);
    }
  }

  /// <summary>Duplicates a live connection onto the same in-memory database and opens the copy.</summary>
  private static DuckDBConnection Duplicate(DuckDBConnection source)
  {
    DuckDBConnection duplicate = source.Duplicate();
    duplicate.Open();

    return duplicate;
  }

  /// <summary>
  /// Begins a run: opens a connection held for the run, so the database outlives the owning
  /// connection while the run goes on. Disposing the returned lease ends the run.
  /// </summary>
  public IDisposable BeginRun()
  {
    // EnsureOpen takes the same lock itself, which Monitor allows a thread to re-enter.
    EnsureOpen();

    lock (stateLock)
    {
      DuckDBConnection source = owningConnection ?? runConnections.FirstOrDefault();
      DuckDBConnection connection;

      if (source != null)
      {
        connection = Duplicate(source);
      }
      else
      {
        // Reached only when the instance is disposed and no run is left. This opens a new, empty
        // database, not the one the cleared registry described.
        connection = new DuckDBConnection(InMemory);
        connection.Open();
      }

      // Tracked so OpenConnection can still duplicate from it once the owning connection is gone.
      runConnections.Add(connection);

      return new RunLease(this, connection);
    }
  }

  /// <summary>Ends a run and closes its connection.</summary>
  private void EndRun(DuckDBConnection runConnection)
  {
    lock (stateLock)
    {
      // Removed under the lock before it is closed, so no other thread duplicates a connection
      // that is being disposed.
      runConnections.Remove(runConnection);

      // When the last run ends after Dispose, the database goes with it, so its registry entries
      // must go too.
      if (disposed && runConnections.Count == 0)
      {
        registry.Clear();
      }
    }

    runConnection.Dispose();
  }

  /// <summary>
  /// Loads the data sources the scheduled tests read, for one run.
  /// A source is skipped when the exact same source (path + settings fingerprint) is
  /// already in the session database; a changed or never-loaded source is dropped and reloaded.
  /// Sources that have left the project since the previous run are dropped.
  /// </summary>
  public void LoadSources(
    IEnumerable<DataSourceDefinition> neededSources,
    IEnumerable<DataSourceDefinition> projectSources,
    IPathResolver pathResolver)
  {
    // Only one load pass runs at a time. The state lock is held only briefly, so BeginRun and
    // OpenConnection are not blocked while files load.
    lock (LoadLock)
    {
      EnsureOpen();

      DuckDBConnection connection = OpenConnection();
      DuckDBLoader loader;

      try
      {
        loader = new(pathResolver, logger, connection);
      }
      catch
      {
        // Until the loader exists nothing else holds this duplicate, so it has to be closed here
        // before rethrowing.
        connection.Dispose();
        throw;
      }

      try
      {
        // Stale schemas are dropped before any load, so tests never see a source the project no
        // longer has.
        DropSourcesGoneFromProject(loader, projectSources);

        foreach (DataSourceDefinition source in neededSources)
        {
          LoadSource(loader, source, pathResolver);
        }
      }
      finally
      {
        // Runs even when a drop or load throws partway through the pass.
        loader.CleanUp();
      }
    }
  }

  /// <summary>Drops the schemas of local data sources that are no longer present in the project.</summary>
  private void DropSourcesGoneFromProject(DuckDBLoader loader, IEnumerable<DataSourceDefinition> projectSources)
  {
    // Only DuckDB sources are kept, named the same way and compared case-insensitively like the
    // registry.
    HashSet<string> stillThere = new(
      projectSources.Where(DuckDbSourceSelector.IsDuckDbSource).Select(DuckDbSourceFiles.SchemaName),
      StringComparer.OrdinalIgnoreCase);

    // LoadedSources is a copy, so removing registry entries inside the loop does not disturb this
    // enumeration.
    IEnumerable<string> gone = LoadedSources.Where(name => !stillThere.Contains(name));

    foreach (string schemaName in gone)
    {
      DropSchema(loader, schemaName);

      lock (stateLock)
      {
        registry.Remove(schemaName);
      }

      logger.Information("Dropped {source:l} — no longer a data source of the project.", schemaName);
    }
  }

  private void LoadSource(DuckDBLoader loader, DataSourceDefinition source, IPathResolver pathResolver)
  {
    SourceFingerprint fingerprint = DuckDbSourceFiles.Fingerprint(source, pathResolver);
    string schemaName = DuckDbSourceFiles.SchemaName(source);

    SourceFingerprint? loaded;

    lock (stateLock)
    {
      registry.TryGetValue(schemaName, out loaded);
    }

    // A source never loaded has a null entry, which never equals a fingerprint, so it is loaded.
    if (fingerprint.Equals(loaded))
    {
      logger.Information("Skipping {source:l} — already loaded, files unchanged.", schemaName);

      return;
    }

    // If the settings are equal but the fingerprints differ, the difference lies in the files.
    string reason = loaded == null
      ? "first load"
      : loaded.Settings != fingerprint.Settings
        ? "settings changed"
        : "file changed";

    // Re-creating the schema guarantees the file set and settings match the fingerprint —
    // never mix-and-match sources within one schema.
    DropSchema(loader, schemaName);

    lock (stateLock)
    {
      // The entry is cleared before loading, so a load that throws leaves the source unregistered
      // and the next pass reloads it.
      registry.Remove(schemaName);
    }

    DuckDbSourceFiles.Load(source, loader, pathResolver, logger);

    lock (stateLock)
    {
      // Recorded only after Load returns, so a fingerprint is never registered for a schema that
      // was only half filled.
      registry[schemaName] = fingerprint;
    }

    logger.Information("Loaded {source:l} ({reason:l}).", schemaName, reason);
  }

  /// <summary>
  /// Drops a loaded schema. `main` cannot be dropped, so its tables are dropped instead,
  /// as listed by `information_schema`.
  /// </summary>
  private static void DropSchema(DuckDBLoader loader, string schemaName)
  {
    // Matched case-insensitively, so "Main" also takes the table-by-table path.
    if (schemaName.Equals("main", StringComparison.OrdinalIgnoreCase))
    {
      foreach (string table in TablesInMain(loader))
      {
        loader.ExecuteNonQuery($"DROP TABLE IF EXISTS \"main\".\"{Quote(table)}\" CASCADE");
      }

      return;
    }

    loader.ExecuteNonQuery($"DROP SCHEMA IF EXISTS \"{Quote(schemaName)}\" CASCADE");
  }

  private static List<string> TablesInMain(DuckDBLoader loader)
  {
    List<string> names = [];

    using DuckDBCommand command = loader.Connection.CreateCommand();
    command.CommandText = "SELECT table_name FROM information_schema.tables WHERE table_schema = 'main'";

    using DuckDBDataReader reader = command.ExecuteReader();
    while (reader.Read())
    {
      names.Add(reader.GetString(0));
    }

    return names;
  }

  /// <summary>
  /// Doubles embedded double quotes so the name stays one quoted identifier; for example, a"b
  /// becomes a""b.
  /// </summary>
  private static string Quote(string identifier) => identifier.Replace("\"", "\"\"");

  public void Dispose()
  {
    // Only the owning connection is closed here. Run connections keep the database alive until
    // their leases are disposed.
    lock (stateLock)
    {
      if (disposed)
      {
        return;
      }

      disposed = true;

      registry.Clear();
      owningConnection?.Dispose();
      owningConnection = null;
    }

    logger.Debug("Closed the owning connection of the shared in-memory DuckDB database {databaseId} of CAT session {sessionId}.", DatabaseId, sessionId);
  }

  /// <summary>Ends its run once, on the first dispose.</summary>
  private sealed class RunLease : IDisposable
  {
    private readonly SessionDuckDb owner;
    private readonly DuckDBConnection connection;
    private int ended;

    public RunLease(SessionDuckDb owner, DuckDBConnection connection)
    {
      this.owner = owner;
      this.connection = connection;
    }

    public void Dispose()
    {
      // Only the first Dispose, on any thread, ends the run; later calls do nothing.
      if (Interlocked.Exchange(ref ended, 1) == 0)
      {
        owner.EndRun(connection);
      }
    }
  }
}
