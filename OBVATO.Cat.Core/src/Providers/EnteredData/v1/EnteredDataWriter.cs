using System.Data;
using System.Globalization;
using System.Text;

namespace OBVATO.Cat.Core.Providers.EnteredData.v1;

/// <summary>
/// Writes a <see cref="DataTable"/> as the text an Entered data parameter is typed as.
/// </summary>
public static class EnteredDataWriter
{
  /// <summary>
  /// Writes the table as comma separated values with a header row.
  /// </summary>
  /// <remarks>
  /// A value is quoted when it would not read back as it is: text holding a separator, a
  /// quote, a line break or a tab, text with leading or trailing white space, and a string
  /// that would otherwise read back as a number, a date or a boolean.
  /// </remarks>
  public static void Write(System.Data.DataTable table, TextWriter writer)
  {
    // With no columns, nothing is written, not even a header line.
    if (table.Columns.Count == 0)
    {
      return;
    }

    writer.WriteLine(String.Join(",", table.Columns.Cast<DataColumn>().Select(c => Quote(c.ColumnName, typed: false))));

    foreach (DataRow row in table.Rows)
    {
      // Only a String is checked for reading back as another type; a number or a date formatted by
      // FormatValue is meant to read back as one.
      writer.WriteLine(String.Join(",", row.ItemArray.Select(v => Quote(FormatValue(v), typed: v is String))));
    }
  }

  /// <summary>
  /// Writes named columns and their rows as the text an Entered data parameter is typed as -
  /// comma separated values with a header row, each line ending in a line feed. A cell holding
  /// an <see cref="EnteredRawValue"/> is written as the text it was read from; any other value
  /// is read into text first by <see cref="FormatValue"/>: a boolean as 'true' or 'false', a
  /// date and time as yyyy-MM-ddTHH:mm:ss.FFFFFFF, a date and time with an offset as
  /// yyyy-MM-ddTHH:mm:ss.FFFFFFFzzz, a date as yyyy-MM-dd, a time as HH:mm:ss.FFFFFFF, a
  /// TimeSpan as a constant [-][d.]hh:mm:ss[.fffffff], a GUID as its 32 digits with hyphens,
  /// binary data as Base64, and anything else as its invariant text.
  /// </summary>
  /// <remarks>
  /// Only text that would not read back exactly is quoted: a column of values has no types of
  /// its own recorded against it, so a string left bare could read back as a number, a date or
  /// a boolean and change what gets typed in next time.
  /// </remarks>
  public static String Write(IReadOnlyList<String> names, IReadOnlyList<Object[]> rows)
  {
    StringBuilder text = new StringBuilder();

    // Names are never checked for reading as a number: the header is always read as names.
    text.Append(String.Join(",", names.Select(n => Quote(n, typed: false)))).Append('\n');

    foreach (Object[] row in rows)
    {
      text.Append(String.Join(",", row.Select(WriteValue))).Append('\n');
    }

    return text.ToString();
  }

  /// <summary>
  /// Writes one cell: an <see cref="EnteredRawValue"/> as its text, any other value formatted
  /// and quoted where it would not read back as it is.
  /// </summary>
  private static String WriteValue(Object value)
  {
    if (value is EnteredRawValue found)
    {
      // Written as it stands, with no quote: the raw text is expected to be valid on its own.
      return found.Text;
    }

    return Quote(FormatValue(value), typed: value is String);
  }

  /// <summary>
  /// Reads a value into the text an Entered data parameter is typed as.
  /// </summary>
  /// <remarks>
  /// A boolean as 'true' or 'false', a date and time as yyyy-MM-ddTHH:mm:ss.FFFFFFF, a date and
  /// time with an offset as yyyy-MM-ddTHH:mm:ss.FFFFFFFzzz, a date as yyyy-MM-dd, a time as
  /// HH:mm:ss.FFFFFFF, a TimeSpan as a constant [-][d.]hh:mm:ss[.fffffff], a GUID as its 32
  /// digits with hyphens and binary data as Base64.
  /// </remarks>
  public static String? FormatValue(Object? value)
  {
    if (value == null || value is System.DBNull)
    {
      // Null comes back as null, not as "", so Quote writes an empty cell, which reads back as
      // DBNull rather than as an empty string.
      return null;
    }

    // What was typed back in keeps exactly what was typed in - '0012.30' stays '0012.30' where
    // reading it as a Decimal would change it to '12.3'.
    if (value is EnteredRawValue found)
    {
      return found.Text;
    }

    return value switch
    {
      Boolean b => b ? "true" : "false",
      DateTime dateTime => dateTime.ToString("yyyy-MM-ddTHH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture),
      DateTimeOffset dateTimeOffset => dateTimeOffset.ToString("yyyy-MM-ddTHH:mm:ss.FFFFFFFzzz", CultureInfo.InvariantCulture),
      DateOnly dateOnly => dateOnly.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
      TimeOnly timeOnly => timeOnly.ToString("HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture),
      TimeSpan timeSpan => timeSpan.ToString("c", CultureInfo.InvariantCulture),
      Guid guid => guid.ToString("D"),
      Byte[] bytes => Convert.ToBase64String(bytes),
      // InvariantCulture rather than CurrentCulture: a decimal comma inside a value
      // would be taken for a delimiter.
      IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
      _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""
    };
  }

  /// <summary>
  /// Quotes a value when it would not read back as what it is.
  /// </summary>
  /// <remarks>
  /// <paramref name="typed"/> is set for a string value: a string that
  /// <see cref="EnteredDataReader.ReadsAsText"/> says would read back as a number, a date or a
  /// boolean is quoted so that it stays text.
  /// </remarks>
  public static String Quote(String? value, Boolean typed)
  {
    if (value == null)
    {
      return "";
    }

    if (value.Length == 0)
    {
      // An empty string is written as "" so it reads back as text and not as DBNull.
      return "\"\"";
    }

    // A leading single quote would open a quoted value, so a value that starts with one is quoted
    // too.
    if (value.Contains(',') || value.Contains('"') || value.Contains('\n') || value.Contains('\r')
      || Char.IsWhiteSpace(value[0]) || Char.IsWhiteSpace(value[^1]) || value[0] == '\'' || value.Contains('\t')
      || (typed && EnteredDataReader.ReadsAsText(value) == false))
    {
      // Only double quotes are doubled, since the value is put inside double quotes.
      return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    return value;
  }
}
