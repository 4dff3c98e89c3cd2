using System.Text;
using OBVATO.Cat.Core.Exceptions;

namespace OBVATO.Cat.Core.Outputs.Utils;

/// <summary>
/// Splits an output object name written as <c>object</c>, <c>schema.object</c> or
/// <c>catalog.schema.object</c> into its parts. A part may be quoted with "double quotes",
/// [brackets] or `backticks`, so that it can hold dots or spaces; a doubled closing quote inside a
/// quoted part stands for one. Quotes are removed from the parts, and case is kept as written.
/// </summary>
public class DatabaseObjectNameParser
{
    public DatabaseObjectName Parse(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new CatException("The name of the output table or procedure is empty.", "The name of the output table or procedure is empty.");
        }

        List<string> parts = SplitParts(name);

        if (parts.Count > 3)
        {
            throw new CatException($"The name of the output table or procedure '{name}' has {parts.Count} parts. Use 'name', 'schema.name' or 'catalog.schema.name'.",
                "The name of the output table or procedure has too many parts.");
        }

        return parts.Count switch
        {
            1 => new DatabaseObjectName(name, null, null, parts[0], 1),
            2 => new DatabaseObjectName(name, null, parts[0], parts[1], 2),
            _ => new DatabaseObjectName(name, parts[0], parts[1], parts[2], 3),
        };
    }

    private static List<string> SplitParts(string name)
    {
        var parts = new List<string>();
        var current = new StringBuilder();
        bool hasPart = false;
        int i = 0;

        while (i < name.Length)
        {
            char c = name[i];
            char closing = c switch { '"' => '"', '[' => ']', '`' => '`', _ => '\0' };

            if (closing != '\0' && current.ToString().Trim().Length == 0)
            {
                // A quoted part: read up to the closing quote; a doubled closing quote is one
                // character of the name.
                current.Clear();
                i++;
                bool closed = false;
                while (i < name.Length)
                {
                    if (name[i] == closing)
                    {
                        if (i + 1 < name.Length && name[i + 1] == closing)
                        {
                            current.Append(closing);
                            i += 2;
                            continue;
                        }
                        closed = true;
                        i++;
                        break;
                    }
                    current.Append(name[i]);
                    i++;
                }
                if (!closed)
                {
                    throw new CatException($"The name of the output table or procedure '{name}' has a quote that is not closed.",
                        "The name of the output table or procedure has a quote that is not closed.");
                }
                // Only spaces may follow a quoted part before the next dot.
                while (i < name.Length && char.IsWhiteSpace(name[i]))
                {
                    i++;
                }
                if (i < name.Length && name[i] != '.')
                {
                    throw new CatException($"The name of the output table or procedure '{name}' has text after a quoted part.",
                        "The name of the output table or procedure is malformed.");
                }
                hasPart = true;
                continue;
            }

            if (c == '.')
            {
                AddPart(parts, current, hasPart, name);
                current.Clear();
                hasPart = false;
                i++;
                continue;
            }

            current.Append(c);
            i++;
        }

        AddPart(parts, current, hasPart, name);
        return parts;
    }

    private static void AddPart(List<string> parts, StringBuilder current, bool quoted, string name)
    {
        string part = quoted ? current.ToString() : current.ToString().Trim();
        if (part.Length == 0)
        {
            throw new CatException($"The name of the output table or procedure '{name}' has an empty part.",
                "The name of the output table or procedure has an empty part.");
        }
        parts.Add(part);
    }
}
