/*
 * Decides whether two cell values count as equal by trying looser interpretations in turn: plain
 * equality, nulls, string text with optional case folding, decimal then double numbers with an
 * absolute or percent tolerance, and finally dates. Each step returns true, false or null, and
 * null passes the values to the next step. Parsing uses the culture from the settings, en-US by
 * default, which DoValuesMatch sets as the current culture of the calling thread.
 */
using System.Globalization;

namespace OBVATO.Cat.Core.Expectations.Utils.SetsComparison;

public static class ValueComparator
{
    private const string defaultCulture = "en-US";

    public static bool DoValuesMatch(object? value1, object? value2, ValueComparatorSettings? settings = null)
    {
        // Fast path: Equals is used for a non-null value1. When value1 is null the ToString texts
        // are compared instead, so two nulls match here.
        if (value1?.Equals(value2) ?? value1?.ToString() == value2?.ToString())
        {
            return true;
        }

        if (settings == null)
        {
            settings = new ValueComparatorSettings();
        }

        // Set before any parsing because decimal, double and DateTime TryParse use the current
        // culture, and it stays set after the call returns.
        CultureInfo.CurrentCulture = new CultureInfo(settings.Culture ?? defaultCulture, false);

        // We already know that value1 does not equal value2.
        var nullResult = CompareNulls(value1, value2);
        if (nullResult != null)
        {
            return nullResult.Value;
        }
        else if (value1 == null || value2 == null)
        {
            // Should not happen, since CompareNulls returns null only if both values are not null.
            throw new Exception($"Should not happen, see above.");
        }

        // A text mismatch returns null, not false, so "1.0" and "1.00" go on to the numeric
        // checks.
        var stringResult = CompareStrings(value1, value2, settings);
        if (stringResult != null)
        {
            return stringResult.Value;
        }

        // If both values parse as decimals, the answer is final even when false. Doubles are only
        // tried when decimal parsing fails, for example on exponent forms like "1e3", which double
        // accepts.
        var decimalResult = CompareDecimals(value1, value2, settings);
        if (decimalResult != null)
        {
            return decimalResult.Value;
        }

        var doubleResult = CompareDoubles(value1, value2, settings);
        if (doubleResult != null)
        {
            return doubleResult.Value;
        }

        var dateResult = CompareDates(value1, value2);

        // Values that no step could show to be equal end as a mismatch.
        return dateResult != null && dateResult.Value;
    }

    private static bool? CompareNulls(object? value1, object? value2)
    {
        if (value1 != null && value2 != null && value1.Equals(value2))
        {
            return true;
        }
        else if (value1 == null && value2 == null)
        {
            return true;
        }
        else if (value1 == null && value2 != null)
        {
            return false;
        }
        else if (value1 != null && value2 == null)
        {
            return false;
        }

        return null;
    }

    private static bool? CompareStrings(object value1, object value2, ValueComparatorSettings? settings)
    {
        if (value1.ToString() == value2.ToString())
        {
            return true;
        }

        if (settings != null && settings.IgnoreCase)
        {
            // With IgnoreCase, "ABC" and "abc" match; lowering uses the current culture set by
            // DoValuesMatch.
            if ((value1.ToString() ?? "").ToLower() == (value2.ToString() ?? "").ToLower())
            {
                return true;
            }
        }

        return null;
    }

    private static bool? CompareDecimals(object value1, object value2, ValueComparatorSettings? settings)
    {
        var value1IsDecimal = decimal.TryParse(value1.ToString(), out var value1AsDecimal);
        var value2IsDecimal = decimal.TryParse(value2.ToString(), out var value2AsDecimal);

        if (value1IsDecimal && value2IsDecimal)
        {
            if (settings == null)
            {
                return value1AsDecimal == value2AsDecimal;
            }
            else if (settings.ToleranceMode == ToleranceMode.Absolute)
            {
                // Absolute mode: with Tolerance 0.01, the values 1.005 and 1.01 differ by 0.005
                // and match.
                return Math.Abs(value1AsDecimal - value2AsDecimal) <= settings.Tolerance;
            }
            else if (settings.ToleranceMode == ToleranceMode.Percent)
            {
                // Percent is taken of the larger magnitude: 100 and 102 with Tolerance 2 give 102
                // * 2 / 100 = 2.04, and the difference of 2 is within it.
                var toleranceFactor = Math.Max(Math.Abs(value1AsDecimal), Math.Abs(value2AsDecimal)) * settings.Tolerance / 100;

                return Math.Abs(value1AsDecimal - value2AsDecimal) <= toleranceFactor;
            }
            else
            {
                throw new NotImplementedException($"This tolerance mode is not implemented: {settings.ToleranceMode}");
            }
        }

        return null;
    }

    private static bool? CompareDoubles(object value1, object value2, ValueComparatorSettings? settings)
    {
        var value1IsDouble = double.TryParse(value1.ToString(), out var value1AsDouble);
        var value2IsDouble = double.TryParse(value2.ToString(), out var value2AsDouble);

        if (value1IsDouble && value2IsDouble)
        {
            if (settings == null)
            {
                return value1AsDouble == value2AsDouble;
            }
            else if (settings.ToleranceMode == ToleranceMode.Absolute)
            {
                // Follows the same rules as the decimal step, with Tolerance converted to double.
                return Math.Abs(value1AsDouble - value2AsDouble) <= (double)settings.Tolerance;
            }
            else if (settings.ToleranceMode == ToleranceMode.Percent)
            {
                var toleranceFactor = Math.Max(Math.Abs(value1AsDouble), Math.Abs(value2AsDouble)) * (double)settings.Tolerance / 100;

                return Math.Abs(value1AsDouble - value2AsDouble) <= toleranceFactor;
            }
            else
            {
                throw new NotImplementedException($"This tolerance mode is not implemented: {settings.ToleranceMode}");
            }
        }

        return null;
    }

    private static bool? CompareDates(object value1, object value2)
    {
        var value1IsDateTime = DateTime.TryParse(value1.ToString(), out var value1AsDateTime);
        var value2IsDateTime = DateTime.TryParse(value2.ToString(), out var value2AsDateTime);

        if (value1IsDateTime && value2IsDateTime && value1IsDateTime == value2IsDateTime)
        {
            // Both texts must parse as dates, and the parsed values must then be equal to the
            // tick.
            return value1AsDateTime == value2AsDateTime;
        }

        return null;
    }
}

public class ValueComparatorSettings
{
    /// <summary>
    /// These defaults match the parser's: case is ignored, a null Culture is read as en-US, and
    /// Tolerance is zero.
    /// </summary>
    public bool IgnoreCase { get; set; } = true;
    public string? Culture { get; set; }
    public decimal Tolerance { get; set; }
    public ToleranceMode ToleranceMode { get; set; }
}
