/*
 * Orders rows by key for the set comparison. Compare walks the key positions in order and returns
 * at the first column that differs. CompareValues decides each column by trying these steps in
 * turn: nulls, two numbers, two values of one type, a number or date against parsed text, and last
 * the fallback of the mode. The mode is fixed at construction.
 */
using System.Globalization;
using OBVATO.Cat.Core.Exceptions;

namespace OBVATO.Cat.Core.Expectations.Utils.SetsComparison;

/// <summary>
/// Compares the key values of two rows column by column. Nulls come first, numbers of any type
/// compare by value, dates by time and text ordinally. A number or date against text compares by
/// the parsed text; where the text does not parse, Strict throws and Lenient compares both values
/// as text, so Lenient can order any set.
/// </summary>
public class KeyComparator : IKeyComparator
{
    private readonly KeyComparisonMode mode;

    public KeyComparator(KeyComparisonMode mode = KeyComparisonMode.Strict)
    {
        this.mode = mode;
    }

    public KeyComparisonResult Compare(object?[] firstRow, object?[] secondRow, int[] keyPositions)
    {
        // An empty keyPositions array reports the same key, so every pair of rows counts as
        // matching.
        foreach (var position in keyPositions)
        {
            // A negative result means the first value is lower, which is reported as the second
            // having the higher key. For example, keys 1 and 2 give SecondHasHigherKey.
            var result = CompareValues(firstRow[position], secondRow[position]);
            if (result < 0)
            {
                return KeyComparisonResult.SecondHasHigherKey;
            }

            if (result > 0)
            {
                return KeyComparisonResult.FirstHasHigherKey;
            }
        }

        return KeyComparisonResult.BothHaveSameKey;
    }

    private int CompareValues(object? first, object? second)
    {
        // DBNull is treated as null, so database nulls sort before every value.
        if (first is DBNull) first = null;
        if (second is DBNull) second = null;

        if (first == null || second == null)
        {
            return first == null ? (second == null ? 0 : -1) : 1;
        }

        // Numbers of different types, e.g. int 5 and decimal 5.0, compare equal here, before the
        // same-type check is reached.
        if (IsNumber(first) && IsNumber(second))
        {
            return CompareNumbers(first, second);
        }

        if (first.GetType() == second.GetType())
        {
            if (first is string firstText)
            {
                return string.CompareOrdinal(firstText, (string)second);
            }

            // Values of one type that are not strings use their own CompareTo. A type that is not
            // IComparable goes on to the parsed and fallback steps.
            if (first is IComparable comparable)
            {
                return comparable.CompareTo(second);
            }
        }

        if (TryCompareParsed(first, second, out var parsedResult))
        {
            return parsedResult;
        }

        if (mode == KeyComparisonMode.Strict)
        {
            throw new CatException(
                $"Key values '{first}' ({first.GetType().Name}) and '{second}' ({second.GetType().Name}) cannot be compared.",
                "Key values of different types cannot be compared.");
        }

        // The Lenient fallback compares invariant text. For example, int 10 against "abc" becomes
        // "10" against "abc", and '1' sorts before 'a', so the number is lower.
        return string.CompareOrdinal(ToText(first), ToText(second));
    }

    /// <summary>
    /// Compares a number or a date with a value of another type by parsing the other one.
    /// </summary>
    private static bool TryCompareParsed(object first, object second, out int result)
    {
        result = 0;
        // A number is tried first, so "7" against int 7 compares equal as decimals. A date is
        // tried only when that fails.
        if ((IsNumber(first) || IsNumber(second))
            && TryGetDecimal(first, out var firstNumber) && TryGetDecimal(second, out var secondNumber))
        {
            result = firstNumber.CompareTo(secondNumber);
            return true;
        }

        if ((IsDate(first) || IsDate(second))
            && TryGetDate(first, out var firstDate) && TryGetDate(second, out var secondDate))
        {
            result = firstDate.CompareTo(secondDate);
            return true;
        }

        return false;
    }

    private static int CompareNumbers(object first, object second)
    {
        // Decimal keeps values exact. Double is used only when a value does not fit a decimal,
        // e.g. a double of 1e30, which is beyond the range of decimal.
        if (TryGetDecimal(first, out var firstNumber) && TryGetDecimal(second, out var secondNumber))
        {
            return firstNumber.CompareTo(secondNumber);
        }

        return Convert.ToDouble(first, CultureInfo.InvariantCulture).CompareTo(Convert.ToDouble(second, CultureInfo.InvariantCulture));
    }

    private static bool IsNumber(object value) => value is byte or sbyte or short or ushort or int or uint or long or ulong
        or float or double or decimal or System.Numerics.BigInteger or Int128 or UInt128;

    private static bool IsDate(object value) => value is DateTime or DateTimeOffset or DateOnly;

    private static bool TryGetDecimal(object value, out decimal number)
    {
        number = 0;
        try
        {
            switch (value)
            {
                case string text:
                    return decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
                case float or double:
                    // NaN and infinities have no decimal value, so they report failure.
                    var real = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    if (double.IsNaN(real) || double.IsInfinity(real)) return false;
                    number = (decimal)real;
                    return true;
                default:
                    if (!IsNumber(value)) return false;
                    // Other numeric types convert through their invariant text, so integers of any
                    // width, including 128-bit, convert exactly while they fit; an overflow is
                    // caught below.
                    number = decimal.Parse(Convert.ToString(value, CultureInfo.InvariantCulture)!, NumberStyles.Float, CultureInfo.InvariantCulture);
                    return true;
            }
        }
        catch (OverflowException)
        {
            return false;
        }
    }

    private static bool TryGetDate(object value, out DateTime date)
    {
        switch (value)
        {
            case DateTime dateTime:
                date = dateTime;
                return true;
            case DateTimeOffset dateTimeOffset:
                // An offset value is taken as its UTC time, and a date-only value as midnight of
                // that day.
                date = dateTimeOffset.UtcDateTime;
                return true;
            case DateOnly dateOnly:
                date = dateOnly.ToDateTime(TimeOnly.MinValue);
                return true;
            case string text:
                // Text that is not a date makes the parsed comparison fail, which leaves the
                // decision to the mode.
                return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
            default:
                date = default;
                return false;
        }
    }

    private static string ToText(object value) => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
}
