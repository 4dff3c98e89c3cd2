/*
 * Holds recent rows of two providers side by side so a comparison can walk them in step. Buffer
 * picks which side to read next and exposes it as CurrentBufferSide, with OtherSide as its
 * counterpart. Each BufferSide keeps up to 60 rows packed from slot 0 and drops rows no longer
 * needed through RemoveTillIndex.
 */
using System.Text;
using OBVATO.Cat.Core.Providers;

namespace OBVATO.Cat.Core.Expectations.SetsMatch.Utils;
public class Buffer
{
    public BufferSide First { get; set; }
    public BufferSide Second { get; set; }

    public bool IsAnySideOutOfRows => First.IsOutOfRows || Second.IsOutOfRows;

    public BufferSide CurrentBufferSide { get; private set; }
    public BufferSide OtherSide { get; private set; }

    /// <summary>
    /// Reads new row by reading alternately left and right buffer, so that they are aligned for easy comparison.
    /// </summary>
    public bool Read()
    {
        // The side with fewer buffered rows is read, with ties going to First: counts 0/0 read
        // First, 1/0 read Second, 1/1 read First. Once one side is exhausted, only the other is
        // read. True means a read was attempted; that side may just have hit its end, which leaves
        // CurrentRow unchanged and IsOutOfRows set.
        if (First.IsOutOfRows && Second.IsOutOfRows)
        {
            return false;
        }

        if (Second.IsOutOfRows)
        {
            First.Read();
            CurrentBufferSide = First;
            OtherSide = Second;
        } 
        else if (First.IsOutOfRows)
        {
            Second.Read();
            CurrentBufferSide = Second;
            OtherSide = First;
        }
        else if (First.Count < Second.Count)
        {
            First.Read();
            CurrentBufferSide = First;
            OtherSide = Second;
        }
        else if (Second.Count < First.Count)
        {
            Second.Read();
            CurrentBufferSide = Second;
            OtherSide = First;
        }
        else
        {
            First.Read();
            CurrentBufferSide = First;
            OtherSide = Second;
        }
        return true;
    }

    public Buffer(Provider firstProvider, Provider secondProvider)
    {
        this.First = new BufferSide(firstProvider);
        this.Second = new BufferSide(secondProvider);
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        var length = Math.Max(First.Count, Second.Count);
        for (var i = 0; i < length; i++)
        {
            sb.Append($"#{i}:  | ");
            if (First.Count > i)
            {
                // Each side is joined with commas and right-aligned in 30 characters, and missing
                // rows become 30 spaces, so both columns line up.
                sb.Append($"{string.Join(',', First.Rows[i].Select(o => o?.ToString()) ?? Enumerable.Empty<string>()),30}");
            }
            else
            {
                sb.Append(' ', 30);
            }

            sb.Append(" | ");
            if (Second.Count > i)
            {
                sb.Append($"{string.Join(',', Second.Rows[i].Select(o => o?.ToString()) ?? Enumerable.Empty<string>()),30}");
            }
            else
            {
                sb.Append(' ', 30);
            }

            sb.Append('|');

            sb.AppendLine();
        }

        return sb.ToString();
    }
}

public record BufferSide(Provider Provider)
{
    /// <summary>
    /// Read throws once 60 rows are buffered, so rows must be released with RemoveTillIndex or
    /// Clear before a side gets that far ahead.
    /// </summary>
    private const int BufferCapacity = 60;

    public object[][] Rows { get; set; } = new object[BufferCapacity][];
    public bool IsOutOfRows { get; set; }
    public object[]? CurrentRow { get; private set; }

    /// <summary>
    /// Scans all 60 slots; this equals the next free index only because rows stay packed from slot
    /// 0.
    /// </summary>
    public int Count => Rows.Count(r => r != null);
    
    public string[] GetValuesAsStrings(int rowNumber)
    {
        return Rows[rowNumber].Select(v => v?.ToString() ?? "").ToArray()
            ?? throw new Exception();
    }
    
    public void Clear()
    {
        for (var i = 0; i < BufferCapacity; i++)
        {
            // Leaves CurrentRow and IsOutOfRows as they were.
            Rows[i] = null!;
        }
    }

    /// <summary>
    /// Common rows for both sides do not need to be remembered anymore. 
    /// We can remove them from the buffer.
    /// </summary>
    public void RemoveTillIndex(int indexOfRow)
    {
        // Clear till the index.
        for (var i = 0; i <= indexOfRow; i++)
        {
            Rows[i] = null!;
        }

        // Move remaining rows to the start of the array.
        for (var i = indexOfRow + 1; i < BufferCapacity; i++)
        {
            // With rows in slots 0-4 and indexOfRow 1, slots 0-1 are cleared, rows 2-4 move to
            // slots 0-2, and the last loop clears slots 58-59.
            if (Rows[i] != null)
            {
                Rows[i - indexOfRow - 1] = Rows[i];
            }
            else
            {
                Rows[i - indexOfRow - 1] = null!;
            }
        }

        // The last indexOfRow + 1 slots were moved left, so they are emptied.
        for (var i = BufferCapacity - indexOfRow - 1; i < BufferCapacity; i++)
        {
            Rows[i] = null!;
        }

        CurrentRow = null;
    }

    public bool IsFull => Count >= BufferCapacity;

    private void Add(object[] row)
    {
        Rows[Count] = row;
        CurrentRow = row;
    }

    public void Read()
    {
        if (IsFull)
        {
            throw new Exception($"Buffer is full. Capacity is {BufferCapacity}, {Count} is used.");
        }

        var result = Provider.Read();
        // Exhaustion is only learned from a failed read, so IsOutOfRows turns true on a call that
        // adds no row.
        IsOutOfRows = !result;
        if (result)
        {
            Add(Provider.CurrentData ?? throw new Exception());
        }
    }
}
