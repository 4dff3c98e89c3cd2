using System.Data.Common;
using System.Diagnostics;
using OBVATO.Cat.Core.Providers.Exceptions;
using Serilog;

namespace OBVATO.Cat.Core.Providers;

/// <summary>
/// Reads the rows of one query from one data source. A provider is initialized once (on the
/// first Read when nobody called Initialize), then read row by row; each row arrives in a new
/// <see cref="CurrentData"/> array, so callers may keep the arrays they are handed.
/// </summary>
public abstract class Provider
{
    protected readonly ILogger logger;

    protected Provider(ProviderSettings providerSettings, string context, ILogger logger)
    {
        Settings = providerSettings;
        Context = context;
        this.logger = logger;
    }

    public ProviderSettings Settings { get; }
    public string Context { get; set; }
    public List<Column> Columns { get; protected set; } = [];
    public string[] Headers => Columns.Select(c => c.ColumnName).ToArray();
    public object[]? CurrentData { get; protected set; }
    public object? this[int index] => CurrentData![index];

    public bool IsInitialized { get; private set; }
    public bool ReadingStarted { get; private set; }
    public bool IsOutOfRows { get; private set; }
    public long RowsRead { get; private set; }

    /// <summary>
    /// The query that <see cref="Test"/> runs to prove the connection; null where the provider
    /// has nothing to connect to and overrides <see cref="TestProtected"/> instead.
    /// </summary>
    public abstract string? ProbeQuery { get; }

    protected abstract void InitializeProtected();
    protected abstract bool ReadProtected();
    public abstract void Destroy();

    public void Initialize()
    {
        logger.Debug("{context} - initializing the provider {provider}.", Context, GetType().Name);
        InitializeProtected();
        IsInitialized = true;
    }

    /// <summary>
    /// Moves to the next row; false once the rows are exhausted.
    /// </summary>
    public bool Read()
    {
        if (!IsInitialized)
        {
            Initialize();
        }

        if (IsOutOfRows)
        {
            return false;
        }

        ReadingStarted = true;
        CurrentData = new object[Columns.Count];
        if (ReadProtected())
        {
            RowsRead++;
            return true;
        }

        IsOutOfRows = true;
        CurrentData = null;
        return false;
    }

    /// <summary>
    /// The current row by column name, or null before the first row and after the last one.
    /// </summary>
    public Row? GetCurrentRow()
    {
        if (CurrentData == null)
        {
            return null;
        }

        var row = new Row(Context);
        for (int i = 0; i < Columns.Count; i++)
        {
            row[Columns[i].ColumnName] = CurrentData[i] is DBNull ? null! : CurrentData[i]!;
        }

        return row;
    }

    /// <summary>
    /// Checks that the data source answers; failures come back as an unsuccessful result.
    /// </summary>
    public DataSourceTestResult Test(string name, string providerTypeAndVersion)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            string message = TestProtected() ?? "Connected.";
            return new DataSourceTestResult(name, providerTypeAndVersion, true, message, stopwatch.Elapsed);
        }
        catch (Exception ex)
        {
            logger.Warning("{context} - the data source test failed: {message}", Context, ex.Message);
            return new DataSourceTestResult(name, providerTypeAndVersion, false, MessageChain(ex), stopwatch.Elapsed);
        }
        finally
        {
            Destroy();
        }
    }

    /// <summary>
    /// Runs <see cref="ProbeQuery"/> and reads its first row.
    /// </summary>
    protected virtual string? TestProtected()
    {
        Settings.Query = ProbeQuery ?? throw new ProviderSettingsMissingException("The provider has no probe query.", Context);
        Read();
        return $"Connected. The probe query returned {(RowsRead == 0 ? "no rows" : "a row")}.";
    }

    /// <summary>
    /// The messages of an exception and its inner exceptions, outermost first.
    /// </summary>
    public static string MessageChain(Exception exception)
    {
        var messages = new List<string>();
        for (Exception? current = exception; current != null; current = current.InnerException)
        {
            messages.Add(current.Message);
        }

        return string.Join(" -> ", messages);
    }

    protected void PopulateColumnsFromReader(DbDataReader reader)
    {
        Columns = [];
        for (int i = 0; i < reader.FieldCount; i++)
        {
            Columns.Add(new Column(reader.GetName(i), reader.GetFieldType(i)));
        }
    }
}
