using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using OBVATO.Cat.Core.Exceptions;

namespace OBVATO.Cat.Core.Providers.DuckDB
{
    /// <summary>
    /// Converts raw values returned by the DuckDB driver into the shapes CAT works with.
    /// DuckDB exposes complex SQL values as .NET objects: structs surface as dictionaries, lists as lists,
    /// binary values as streams and 128-bit integers as <see cref="BigInteger" />.
    /// </summary>
    public static class DuckDbValues
    {
        /// <summary>
        /// Shared by every nested conversion; the relaxed encoder keeps non-ASCII text and
        /// characters such as '&lt;' or '&amp;' unescaped in the JSON output.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new()
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            Converters =
            {
                new BareFloatingPointConverter<double>(),
                new BareFloatingPointConverter<float>()
            }
        };

        /// <summary>
        /// Registered for double and float so nested floating-point values in structs and lists go
        /// through this converter; only writing is supported.
        /// </summary>
        private sealed class BareFloatingPointConverter<T> : JsonConverter<T> where T : struct, IFloatingPointIeee754<T>
        {
            /// <summary>
            /// Values are only ever serialized here, never read back, so reading is left
            /// unsupported.
            /// </summary>
            public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => throw new NotSupportedException();

            /// <summary>
            /// Writes the shortest round-trip text unquoted; NaN and the infinities, which JSON has no
            /// number for, are written bare as NaN, Infinity and -Infinity.
            /// </summary>
            public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
                => writer.WriteRawValue(value.ToString("R", CultureInfo.InvariantCulture), skipInputValidation: !T.IsFinite(value));
        }

        /// <summary>
        /// Computes the column type CAT records for a column of the given DuckDB type, so that the column
        /// definition and the converted values agree.
        /// </summary>
        public static Type ColumnType(Type driverType)
        {
            // Follows Convert: 128-bit integers become decimal, so the column must be declared
            // decimal too.
            if (driverType == typeof(BigInteger))
            {
                return typeof(decimal);
            }

            if (typeof(Stream).IsAssignableFrom(driverType))
            {
                // Binary values are carried as hex text, so keep the column as text.
                return typeof(string);
            }

            // Structs and lists are written as JSON text, so the column becomes text. Only generic
            // lists count, so arrays keep their own type here.
            if (typeof(IDictionary).IsAssignableFrom(driverType) || IsGenericList(driverType))
            {
                return typeof(string);
            }

            return driverType;
        }

        /// <summary>
        /// Requires a generic type so that arrays, which also implement IList, are not treated as
        /// lists.
        /// </summary>
        private static bool IsGenericList(Type type) => typeof(IList).IsAssignableFrom(type) && type.IsGenericType;

        /// <summary>
        /// Converts a raw DuckDB value into the type CAT records for its column: 128-bit integers into decimal,
        /// binary values into hex text and complex values into JSON text.
        /// </summary>
        public static object? Convert(object? value, string columnName = "")
        {
            // Null and DBNull pass through unchanged so that missing values stay missing.
            if (value is null or DBNull)
            {
                return value;
            }

            if (value is BigInteger bigInteger)
            {
                // decimal covers roughly ±7.9e28, less than the 128-bit range of about ±1.7e38;
                // larger values are rejected rather than truncated.
                if (bigInteger < new BigInteger(decimal.MinValue) || bigInteger > new BigInteger(decimal.MaxValue))
                {
                    throw new CatException($"Column '{columnName}' holds a 128-bit integer value too large for CAT; cast it to VARCHAR or DOUBLE in the query.", "A 128-bit integer value is too large for CAT.");
                }

                // decimal is exact where double would have lost precision.
                return (decimal)bigInteger;
            }

            if (value is Stream stream)
            {
                return ToHex(stream);
            }

            // Unlike ColumnType, this matches any IList, arrays included, so an array value is
            // still serialized even though its column keeps the array type.
            if (value is IDictionary or IList)
            {
                return System.Text.Json.JsonSerializer.Serialize(Normalize(value, columnName), Options);
            }

            return value;
        }

        /// <summary>
        /// Hex-encodes the contents of a binary value, which the driver surfaces as a <see cref="Stream" />.
        /// </summary>
        private static string ToHex(Stream stream)
        {
            // Rewinds when possible so the whole value is encoded even if the stream was read
            // before; streams that cannot seek are copied from their current position.
            if (stream.CanSeek)
            {
                stream.Position = 0;
            }

            using MemoryStream buffer = new();
            stream.CopyTo(buffer);
            // Two uppercase hex characters per byte, for example bytes 0x0A 0xFF give "0AFF".
            return System.Convert.ToHexString(buffer.ToArray());
        }

        /// <summary>
        /// Walks nested structs and lists recursively and converts the leaves the same way as
        /// top-level values, so the serializer only sees dictionaries, lists and plain values. The
        /// column name is passed along only for error messages.
        /// </summary>
        private static object? Normalize(object? value, string columnName)
        {
            switch (value)
            {
                case null or DBNull:
                    return value;
                case BigInteger:
                case Stream:
                    return Convert(value, columnName);
                case IDictionary dictionary:
                {
                    Dictionary<string, object?> map = new();
                    foreach (DictionaryEntry entry in dictionary)
                    {
                        // Keys are made strings in invariant culture; a null key becomes an empty
                        // string, and keys that collide as text keep the last value.
                        string key = System.Convert.ToString(entry.Key, CultureInfo.InvariantCulture) ?? string.Empty;
                        map[key] = Normalize(entry.Value, columnName);
                    }

                    return map;
                }
                case IList list:
                {
                    List<object?> converted = new(list.Count);
                    foreach (object? item in list)
                    {
                        converted.Add(Normalize(item, columnName));
                    }

                    return converted;
                }
                default:
                    return value;
            }
        }

        /// <summary>
        /// Adjusts the columns of a reader to the types their values convert to, and reports which columns need
        /// conversion at read time.
        /// </summary>
        public static bool[] PrepareColumns(IList<Column> columns)
        {
            // Returns one flag per column; the list is changed in place so that column definitions
            // match the converted values.
            bool[] needsConversion = new bool[columns.Count];
            for (int i = 0; i < columns.Count; i++)
            {
                Type type = ColumnType(columns[i].Type);
                if (type != columns[i].Type)
                {
                    columns[i] = new Column(columns[i].ColumnName, type);
                    needsConversion[i] = true;
                }
            }

            return needsConversion;
        }

        /// <summary>
        /// Converts a freshly read row in place, touching only the columns <see cref="PrepareColumns" /> flagged.
        /// </summary>
        public static void ConvertRow(object?[] row, bool[] needsConversion, IList<Column> columns)
        {
            // Fast path: a row with no flagged columns is returned untouched.
            if (!needsConversion.Contains(true))
            {
                return;
            }

            for (int i = 0; i < needsConversion.Length; i++)
            {
                if (needsConversion[i])
                {
                    row[i] = Convert(row[i], columns[i].ColumnName);
                }
            }
        }
    }
}
