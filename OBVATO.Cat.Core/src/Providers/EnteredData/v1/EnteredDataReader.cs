using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

using OBVATO.Cat.Core.Exceptions;

using Humanizer;

namespace OBVATO.Cat.Core.Providers.EnteredData.v1;


/// <summary>
/// Turns text typed into the Entered data parameter control into a table.
/// </summary>
/// <remarks>
/// <para>
/// The text is comma separated values. The first line holds the column names. A value in
/// double or single quotes is exactly the text between them; a quote inside it is written
/// twice. A bare value is read by the shape of its column's values - a boolean, a whole
/// number, a decimal or a date - and the column is left as text when a value has no such
/// reading, has a leading zero, or has more than 28 digits.
/// </para>
/// <para>
/// A number with more than <c>MaximumDigits</c> digits does not fit a <see cref="Decimal"/>,
/// so its column is read as text.
/// </para>
/// </remarks>
public static class EnteredDataReader
{
  /// <summary>
  /// Used as the start of every error message, so each one names the control it comes from.
  /// </summary>
  private const string Prefix = "Entered data";
  private const Int32 MaximumDigits = 28;

  /// <summary>
  /// No leading zero and no plus sign: '007' and '+7' fail here, which keeps them out of the number
  /// types.
  /// </summary>
  private static readonly Regex WholeNumber = new Regex(@"\A-?(0|[1-9][0-9]*)\z", RegexOptions.CultureInvariant);
  /// <summary>
  /// At least one digit on each side of the point, so '1.' and '.5' fail and their column is read
  /// as text.
  /// </summary>
  private static readonly Regex DecimalNumber = new Regex(@"\A-?(0|[1-9][0-9]*)\.[0-9]+\z", RegexOptions.CultureInvariant);
  /// <summary>
  /// Checks the shape before TryParseExact, so only the layouts in DateFormats get as far as
  /// parsing; a time alone or a date with an offset does not match.
  /// </summary>
  private static readonly Regex Date = new Regex(@"\A[0-9]{4}-[0-9]{2}-[0-9]{2}([ T]([01][0-9]|2[0-3]):[0-5][0-9](:[0-5][0-9](\.[0-9]{1,7})?)?)?\z", RegexOptions.CultureInvariant);

  /// <summary>
  /// Each layout matches one shape the Date pattern lets through. FFFFFFF takes one to seven
  /// fraction digits, so '10:00:00.5' parses.
  /// </summary>
  private static readonly String[] DateFormats =
  {
    "yyyy-MM-dd",
    "yyyy-MM-dd HH:mm",
    "yyyy-MM-ddTHH:mm",
    "yyyy-MM-dd HH:mm:ss",
    "yyyy-MM-ddTHH:mm:ss",
    "yyyy-MM-dd HH:mm:ss.FFFFFFF",
    "yyyy-MM-ddTHH:mm:ss.FFFFFFF"
  };

  /// <summary>
  /// Reads the text into column names, the type of each column, and the rows. Every value is
  /// an <see cref="Object"/> ready for the parameter query or DataTable: a <see cref="Boolean"/>,
  /// an <see cref="Int64"/>, a <see cref="Decimal"/>, a <see cref="DateTime"/>, a
  /// <see cref="String"/> or <see cref="DBNull"/> for an empty value. Never
  /// <see cref="EnteredRawValue"/>: that is for writing values back out, where the text is
  /// what is left and nothing is read.
  /// </summary>
  public static (String[] Names, Type[] Types, List<Object[]> Rows) Read(String? text)
  {
    // A null text is read as an empty one, so it ends in the "is empty" error rather than a
    // NullReferenceException.
    List<Line> lines = Split(text ?? "");

    // A line with nothing on it is not a row: a trailing line break, or a blank line between
    // rows. A line holding an empty quoted value has a value on it, and is a row of nothing.
    _ = lines.RemoveAll(line => line.Values.Count == 1 && line.Values[0].Quoted == false && line.Values[0].Text.Length == 0);

    // A header alone is not empty: it gives columns and no rows.
    if (lines.Count == 0)
    {
      throw new CatException($"{Prefix} is empty. The first line holds the column names.", $"{Prefix} is empty.");
    }

    Line header = lines[0];
    String[] names = header.Values.Select(v => v.Text).ToArray();

    for (Int32 index = 0; index < names.Length; index++)
    {
      if (names[index].Length == 0)
      {
        throw new CatException($"{Prefix}, line {header.Number}: column {index + 1} has no name.", $"{Prefix}: a column has no name.");
      }

      for (Int32 earlier = 0; earlier < index; earlier++)
      {
        // Names that differ only in case count as the same, so 'Id' and 'ID' are rejected
        // together.
        if (String.Equals(names[earlier], names[index], StringComparison.OrdinalIgnoreCase))
        {
          throw new CatException($"{Prefix}, line {header.Number}: the column name '{names[index]}' is used twice.", $"{Prefix}: a column name is used twice.");
        }
      }
    }

    // Every row is checked against the header before any value is converted, so a short row raises
    // this error and never an IndexOutOfRangeException.
    for (Int32 index = 1; index < lines.Count; index++)
    {
      if (lines[index].Values.Count != names.Length)
      {
        throw new CatException($"{Prefix}, line {lines[index].Number}: {"value".ToQuantity(lines[index].Values.Count)}, but the header has {"column".ToQuantity(names.Length)}.", $"{Prefix}: a row has more or fewer values than the header.");
      }
    }

    // The type is chosen column by column from all of that column's rows, and only then are its
    // values converted, so every value in a column has the same type.
    Type[] types = new Type[names.Length];
    var rows = new List<Object[]>(lines.Count - 1);

    for (Int32 index = 1; index < lines.Count; index++)
    {
      rows.Add(new Object[names.Length]);
    }

    for (Int32 column = 0; column < names.Length; column++)
    {
      Type type = TypeOf(lines.Skip(1).Select(line => line.Values[column]));
      types[column] = type;

      for (Int32 row = 1; row < lines.Count; row++)
      {
        // Row 0 of the lines is the header, so line row goes to rows[row - 1].
        rows[row - 1][column] = ConvertValue(lines[row].Values[column], type);
      }
    }

    return (names, types, rows);
  }

  /// <summary>
  /// Whether a value would be read as plain text, rather than as a number, a date or a
  /// boolean. Used to give a value that would otherwise be read back differently the
  /// protection of a quote.
  /// </summary>
  public static Boolean ReadsAsText(String value)
  {
    // A lone bare value gets the same reading a column holding just that value would get.
    return TypeOf(new[] { new Value(value, false) }) == typeof(String);
  }

  private readonly record struct Value(String Text, Boolean Quoted);

  private sealed record Line(Int32 Number, List<Value> Values);

  private static List<Line> Split(String text)
  {
    var lines = new List<Line>();
    Int32 position = 0;
    Int32 number = 1;
    Line line = new Line(number, new List<Value>());

    while (true)
    {
      position = SkipSpacesAndTabs(text, position);

      // A value opens with a quote only when the quote is its first character after spaces and
      // tabs; a quote further into a bare value is kept as text.
      if (position < text.Length && (text[position] == '"' || text[position] == '\''))
      {
        Char quote = text[position];
        // Kept so the unclosed-quote error names the line the quote opened on, not the last line
        // of the text.
        Int32 lineOpened = number;
        position++;

        StringBuilder quoted = new StringBuilder();

        while (true)
        {
          if (position >= text.Length)
          {
            throw new CatException($"{Prefix}, line {lineOpened}: the quote {quote} is opened and never closed.", $"{Prefix}: a quote is opened and never closed.");
          }

          Char current = text[position];

          if (current == quote)
          {
            // Only the quote that opened the value is doubled: inside '...', a '"' is a plain
            // character.
            if (position + 1 < text.Length && text[position + 1] == quote)
            {
              // Two quotes in a row: one quote, the value goes on.
              quoted.Append(quote);
              position += 2;
            }
            else
            {
              position++;
              break;
            }
          }
          else if (current == '\r' && position + 1 < text.Length && text[position + 1] == '\n')
          {
            // A CR LF inside quotes is kept as it stands and counted as one line.
            quoted.Append("\r\n");
            position += 2;
            number++;
          }
          else
          {
            if (current == '\r' || current == '\n')
            {
              number++;
            }

            quoted.Append(current);
            position++;
          }
        }

        position = SkipSpacesAndTabs(text, position);

        // Only spaces and tabs may follow a closing quote; after them must come a comma, a line
        // break or the end of the text.
        if (position < text.Length && text[position] != ',' && text[position] != '\r' && text[position] != '\n')
        {
          throw new CatException($"{Prefix}, line {number}: text follows the closing quote {quote}. A quote inside a quoted value is written twice.", $"{Prefix}: text follows a closing quote.");
        }

        line.Values.Add(new Value(quoted.ToString(), true));
      }
      else
      {
        Int32 start = position;

        while (position < text.Length && text[position] != ',' && text[position] != '\r' && text[position] != '\n')
        {
          position++;
        }

        // Spaces and tabs before the value were skipped; those after it are cut off here.
        String value = text[start..position].TrimEnd(' ', '\t');

        // Tabs at either end were already dropped; a tab left inside a bare value is refused
        // instead of kept.
        if (value.Contains('\t'))
        {
          throw new CatException($"{Prefix}, line {number}: a tab inside a value. Values are separated by commas; a value that holds a tab is written in quotes.", $"{Prefix}: a tab inside a value.");
        }

        line.Values.Add(new Value(value, false));
      }

      // The last line is added even when it has no values, and the blank-line filter in Read
      // removes it.
      if (position >= text.Length)
      {
        lines.Add(line);
        break;
      }

      // A comma at the end of a line leaves an empty bare value, which becomes DBNull.
      if (text[position] == ',')
      {
        position++;
        continue;
      }

      // A LineFeed, a CarriageReturn and a LineFeed, or a CarriageReturn on its own.
      position += text[position] == '\r' && position + 1 < text.Length && text[position + 1] == '\n' ? 2 : 1;

      lines.Add(line);
      number++;

      if (position >= text.Length)
      {
        // A line break at the end of the text opens no new line.
        break;
      }

      line = new Line(number, new List<Value>());
    }

    return lines;
  }

  private static Int32 SkipSpacesAndTabs(String text, Int32 position)
  {
    while (position < text.Length && (text[position] == ' ' || text[position] == '\t'))
    {
      position++;
    }

    return position;
  }

  /// <summary>
  /// The type a column's values are read as. An empty value is null, so it does not decide
  /// the type of the column unless every value in the column is empty.
  /// </summary>
  private static Type TypeOf(IEnumerable<Value> values)
  {
    var texts = new List<String>();

    foreach (Value value in values)
    {
      if (value.Quoted)
      {
        // A quote says this is text, and says what the value is exactly. Nothing is read.
        return typeof(String);
      }

      // Empty bare values are null; they count for no type, so 'true,,false' is still Boolean.
      if (value.Text.Length > 0)
      {
        texts.Add(value.Text);
      }
    }

    // A column of only empty values, or with no rows, is text.
    if (texts.Count == 0)
    {
      return typeof(String);
    }

    if (texts.All(t => t.Equals("true", StringComparison.OrdinalIgnoreCase) || t.Equals("false", StringComparison.OrdinalIgnoreCase)))
    {
      return typeof(Boolean);
    }

    if (texts.All(t => WholeNumber.IsMatch(t)))
    {
      // '007' is the code 007, not the number 7: it does not match, so it is not read here.
      if (texts.All(t => Int64.TryParse(t, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _)))
      {
        // '-9223372036854775808' still fits; one more away from zero goes on to Decimal.
        return typeof(Int64);
      }

      // Too big for an Int64: a decimal when every value fits in one, text otherwise.
      return texts.All(HasAtMostMaximumDigits) ? typeof(Decimal) : typeof(String);
    }

    // A mix like '1' and '2.5' is Decimal. A whole number that failed above already returned, so
    // this catches columns with a decimal point.
    if (texts.All(t => (WholeNumber.IsMatch(t) || DecimalNumber.IsMatch(t)) && HasAtMostMaximumDigits(t)))
    {
      return typeof(Decimal);
    }

    // Every value must parse; one bad date leaves the whole column as text.
    if (texts.All(t => TryParseDate(t, out _)))
    {
      return typeof(DateTime);
    }

    return typeof(String);
  }

  /// <summary>
  /// Whether the number has 28 digits or fewer, counting the fraction: 28 nines are the
  /// largest value <see cref="Decimal"/> can hold. A number with more is left as text.
  /// </summary>
  private static Boolean HasAtMostMaximumDigits(String number)
  {
    // Only digits count, so the sign and the point are not held against the 28; '-1.5' counts 2.
    return number.Count(Char.IsAsciiDigit) <= MaximumDigits;
  }

  private static Boolean TryParseDate(String text, out DateTime date)
  {
    date = default;
    return Date.IsMatch(text) && DateTime.TryParseExact(text, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
  }

  private static Object ConvertValue(Value value, Type type)
  {
    if (value.Quoted == false && value.Text.Length == 0)
    {
      // Only a bare empty value is null; an empty quoted value stays the empty string.
      return DBNull.Value;
    }

    if (type == typeof(Boolean)) return Boolean.Parse(value.Text);
    if (type == typeof(Int64)) return Int64.Parse(value.Text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
    if (type == typeof(Decimal)) return Decimal.Parse(value.Text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
    // The type was chosen only when every value parsed, so the result of TryParseDate can be left
    // unchecked here.
    if (type == typeof(DateTime)) { _ = TryParseDate(value.Text, out DateTime date); return date; }

    return value.Text;
  }
}
