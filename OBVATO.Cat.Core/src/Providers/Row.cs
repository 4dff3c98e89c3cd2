using System.Globalization;
using OBVATO.Cat.Core.Providers.Exceptions;
using OBVATO.Cat.Core.Utils.Synonyms;

namespace OBVATO.Cat.Core.Providers;

/// <summary>
/// One record of settings or data: names and values, the names matched without regard to case.
/// Typed reads find the key through a <see cref="SynonymSet"/>, so "Connection String",
/// "connection_string" and "ConnectionString" name the same key.
/// </summary>
public class Row : Dictionary<string, object>
{
    public Row(string context) : base(StringComparer.InvariantCultureIgnoreCase)
    {
        Context = context;
    }

    /// <summary>
    /// Where the row comes from, for messages.
    /// </summary>
    public string Context { get; set; }

    /// <summary>
    /// Throws <see cref="MissingKeyException"/> when no synonym is present and
    /// <see cref="MissingValueException"/> when the value is null or empty. With
    /// <paramref name="resolve"/>, %VAR% environment variables in a text value are expanded.
    /// </summary>
    public T GetRequiredValue<T>(SynonymSet keys, bool resolve = true)
    {
        string key = FindKey(keys) ?? throw new MissingKeyException(keys, Keys, Context);
        object? value = this[key];
        if (value == null || value is string text && text.Length == 0)
        {
            throw new MissingValueException(key);
        }

        return Convert<T>(value, resolve);
    }

    /// <summary>
    /// Gives <paramref name="defaultValue"/> when no synonym is present or the value is null or
    /// empty.
    /// </summary>
    public T GetOptionalValue<T>(SynonymSet keys, T defaultValue = default!, bool resolve = true)
    {
        string? key = FindKey(keys);
        object? value = key == null ? null : this[key];
        if (value == null || value is string text && text.Length == 0)
        {
            return defaultValue;
        }

        return Convert<T>(value, resolve);
    }

    /// <summary>
    /// Overwrites the value under whichever synonym the row already holds (the one with a value
    /// first), else adds it under the first form of the set.
    /// </summary>
    public void SetValue(SynonymSet keys, object? value)
    {
        this[FindKey(keys) ?? keys.AllForms[0]] = value!;
    }

    /// <summary>
    /// Rows read from a list carry every column of the list, so a synonym may stand empty beside
    /// one that holds the value: the one with a value wins.
    /// </summary>
    private string? FindKey(SynonymSet keys)
    {
        var matches = Keys.Where(keys.Contains).ToList();
        return matches.FirstOrDefault(k => this[k] is not null and not "") ?? matches.FirstOrDefault();
    }

    private static T Convert<T>(object value, bool resolve)
    {
        if (resolve && value is string raw)
        {
            value = Environment.ExpandEnvironmentVariables(raw);
        }

        if (value is T typed)
        {
            return typed;
        }

        Type target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        if (target == typeof(string))
        {
            return (T)(object)System.Convert.ToString(value, CultureInfo.InvariantCulture)!;
        }

        if (target.IsEnum)
        {
            return (T)Enum.Parse(target, value.ToString()!, true);
        }

        return (T)System.Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
    }
}
