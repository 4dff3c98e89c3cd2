/*
 * Encodes and decodes the short text fields of a license key: a start date as four characters, an
 * algorithm as one letter, a validity length in days as three hex digits and a plan as a
 * three-character code. Each Encode method has a Decode method that reverses it.
 * RandomizePositions and RestorePositions reorder a string's characters through the same index
 * map, so each undoes the other. LicenseKeyInfo holds the decoded values together with a status
 * and renders them as one readable line.
 */
using System;
using System.Linq;
using System.Text;

namespace OBVATO.Cat.Core.Instance;

public class KeyUtils
{
    public static string EncodeDate(DateOnly date)
    {
        // Only years 2020 to 2099 fit, because the year is stored as its offset from 2020 in two
        // hex digits: 0 to 79, written "00" to "4F".
        if (date < new DateOnly(2020, 1, 1) || date > new DateOnly(2099, 12, 31))
        {
            throw new ArgumentOutOfRangeException(nameof(date), 
                "The date is outside of supported range - years 2020 - 2099.");
        }

        int year = date.Year - 2020;
        // Months 1 to 12 become letters 'A' to 'L'. Days 1 to 9 become digits and days 10 to 31
        // become 'A' to 'V'. For 2024-03-15, year 4 gives "04", March gives 'C' and 15 gives 'F',
        // so the result is "04CF".
        char month = (char)(65 + (date.Month - 1));
        char day = date.Day <= 9
            ? (char)(48 + date.Day)
            : (char)(65 + (date.Day - 10));

        return $"{year:X2}{month}{day}";
    }

    public static DateOnly DecodeDate(string encoded)
    {
        if (encoded.Length != 4)
        {
            throw new ArgumentException("The encoded date must have four characters.", 
                nameof(encoded));
        }

        // Uppercasing lets lowercase keys decode. The year is parsed as hex, and an impossible
        // month or day makes the DateOnly constructor throw.
        encoded = encoded.ToUpper();

        int year = Convert.ToInt32(encoded.Substring(0, 2), 16);
        int month = encoded[2] - 65 + 1;
        int day = encoded[3] <= '9'
            ? (encoded[3] - 48)
            : (encoded[3] - 65 + 10);

        return new DateOnly(2020 + year, month, day);
    }

    public static string EncodeAlgorithm(LicenseKeyAlgorithm keyAlgorithm)
    {
        return keyAlgorithm switch
        {
            LicenseKeyAlgorithm.Version1 => "A",
            LicenseKeyAlgorithm.Version2 => "B",
            _ => throw new ArgumentException("Unsupported algorithm.", nameof(keyAlgorithm))
        };
    }

    /// <summary>
    /// Unlike DecodePlan, this match is case-sensitive, so "a" throws.
    /// </summary>
    public static LicenseKeyAlgorithm DecodeAlgorithm(string encoded)
    {
        return encoded switch
        {
            "A" => LicenseKeyAlgorithm.Version1,
            "B" => LicenseKeyAlgorithm.Version2,
            _ => throw new ArgumentException("Unsupported algorithm.", nameof(encoded))
        };
    }

    public static string EncodeNumberOfDays(short numberOfDays)
    {
        if (numberOfDays > 4095)
        {
            throw new ArgumentOutOfRangeException(nameof(numberOfDays), 
                "Cannot encode number of days bigger than 4095 days.");
        }
        if (numberOfDays <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(numberOfDays),
                "Any key has to have validity at least one day.");
        }

        // X3 pads to three hex digits, so the accepted range of 1 to 4095 ends at "FFF"; 30
        // becomes "01E".
        return numberOfDays.ToString("X3");
    }

    public static short DecodeNumberOfDays(string encoded)
    {
        // Reverses EncodeNumberOfDays, so "01E" parses back to 30.
        return short.Parse(encoded, System.Globalization.NumberStyles.HexNumber);
    }

    public static string EncodePlan(Plan plan)
    {
        return plan switch
        {
            Plan.Personal => "ECB",
            Plan.Business => "56C",
            Plan.Enterprise => "0B2",
            _ => throw new ArgumentOutOfRangeException(nameof(plan), 
                $"Unsupported plan: {plan}")
        };
    }

    public static Plan DecodePlan(string encoded)
    {
        return encoded.ToUpper() switch
        {
            "ECB" => Plan.Personal,
            "56C" => Plan.Business,
            "0B2" => Plan.Enterprise,
            _ => throw new ArgumentOutOfRangeException(nameof(encoded),
                $"Unsupported plan: {encoded}")
        };
    }

    /// <summary>
    /// Output position i takes input[indexMap[i]], so indexMap needs an in-range entry for every
    /// character; "abc" with map [2,0,1] becomes "cab".
    /// </summary>
    public static string RandomizePositions(string input, int[] indexMap)
    {
        int length = input.Length;
        char[] scrambled = new char[length];

        for (int i = 0; i < length; i++)
        {
            scrambled[i] = input[indexMap[i]];
        }

        return new string(scrambled);
    }

    /// <summary>
    /// Writes each scrambled character back to position indexMap[i]: "cab" with [2,0,1] yields
    /// "abc". This only round-trips with RandomizePositions when the map is a permutation of 0 to
    /// length-1.
    /// </summary>
    public static string RestorePositions(string scrambled, int[] indexMap)
    {
        int length = scrambled.Length;
        char[] restored = new char[length];

        for (int i = 0; i < length; i++)
        {
            restored[indexMap[i]] = scrambled[i];
        }

        return new string(restored);
    }
}

public record LicenseKeyInfo(string Key, LicenseKeyAlgorithm KeyAlgorithm,
    DateOnly ValidFrom, DateOnly ValidTo, Plan Plan, LicenseKeyStatus Status,
    bool IsMatching, string Notes)
{
    public override string ToString()
    {
        StringBuilder result = new();

        // At most the first six characters of Key are shown. PadRight keeps Substring from
        // throwing on shorter keys, and Trim removes the padding again.
        result.Append(Key.PadRight(6).Substring(0, 6).Trim() + " (");
        result.Append(
            KeyAlgorithm switch
            {
                LicenseKeyAlgorithm.Version1 => "v1",
                LicenseKeyAlgorithm.Version2 => "v2",
                _ => "v?"
            });
        result.Append("), ");

        result.Append(Status);
        // Dates use the "O" format, yyyy-MM-dd. A status other than the four handled here throws.
        result.Append(Status switch
        {
            LicenseKeyStatus.Valid => ", " + ValidFrom.ToString("O") + " - " + ValidTo.ToString("O"),
            LicenseKeyStatus.Expired => ", was valid " + ValidFrom.ToString("O") + " - " + ValidTo.ToString("O"),
            LicenseKeyStatus.Future => ", will be valid " + ValidFrom.ToString("O") + " - " + ValidTo.ToString("O"),
            LicenseKeyStatus.Incorrect => ", unknown key",
            _ => throw new NotImplementedException()
        });

        // The mismatch warning is left out when the algorithm is Unknown, and the plan is omitted
        // for Incorrect keys.
        if (KeyAlgorithm != LicenseKeyAlgorithm.Unknown && !IsMatching)
        {
            result.Append(", !!! not matching");
        }

        if (Status != LicenseKeyStatus.Incorrect)
        {
            result.Append($", plan: {Plan}");
        }

        return result.ToString();
    }
}
