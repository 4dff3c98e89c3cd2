/*
 * Collects the rows of one sheet up to a fixed capacity so they can be handed on in batches. Clear
 * empties the rows and advances BatchNumber, which starts at 1, so a single instance is reused for
 * every batch.
 */
namespace OBVATO.Cat.Core.DuckDbLoaderExcel.DataStructures;

public class BatchData
{
  private readonly int _capacity;
  private readonly string _sheetName;
  private readonly List<string?[]> rows;

  public BatchData(int capacity, string sheetName)
  {
    _capacity = capacity;
    _sheetName = sheetName;
    rows = new List<string?[]>();
    BatchNumber = 1;
  }

  public IEnumerable<string?[]> Rows => rows;
  public int BatchNumber { get; private set; }
  public string SheetName => _sheetName;

  public void Clear()
  {
    rows.Clear();
    BatchNumber++;
  }
  /// <summary>
  /// Uses equality, so it is true only when the row count exactly equals the capacity.
  /// </summary>
  public bool IsFull => rows.Count == _capacity;
  public bool HasRows => rows.Count > 0;

  public void AddRow(string?[] row)
  {
    if (rows.Count >= _capacity)
    {
      throw new InvalidOperationException($"The batch is full. It has {rows.Count} rows.");
    }
    rows.Add(row);
  }

  /// <summary>
  /// Unlike AddRow, this skips the capacity check.
  /// </summary>
  public void AddEmptyRow(string?[] row)
  {
    rows.Add(row);
  }

  /// <summary>
  /// Yields the value at this index from each current row. It is evaluated lazily, so it reflects
  /// the rows at enumeration time.
  /// </summary>
  public IEnumerable<string?> GetColumnValues(int ordinalPosition)
  {
    return rows.Select(r => r[ordinalPosition]);
  }
}
