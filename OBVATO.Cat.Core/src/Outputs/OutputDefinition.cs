namespace OBVATO.Cat.Core.Outputs;

public class OutputDefinition
{
    public string? Format { get; set; }
    public string? Path { get; set; }
    public string? File { get; set; }
    public string? Database { get; set; }
    public string? Table { get; set; }
    public string? StoredProcedure { get; set; }

    /// <summary>
    /// Canonical kind of the output.
    ///
    /// A <c>database:</c> block carries no <c>Format</c>, so its kind is the
    /// fixed literal <see cref="DatabaseKind"/> rather than empty. Otherwise the
    /// format is trimmed and lower-cased, so <c>Format: XLSX</c> and
    /// <c>Format: xlsx</c> give the same kind.
    /// </summary>
    public string Kind
    {
        get
        {
            // A database block takes priority over any Format that is also set.
            if (Database != null)
            {
                return DatabaseKind;
            }
            // A missing Format gives an empty kind, which is not in KnownKinds.
            return (Format ?? string.Empty).Trim().ToLowerInvariant();
        }
    }

    public const string DatabaseKind = "database";
    public const string OtherKind = "other";

    /// <summary>
    /// Human-readable name for a kind, for diagnostics.
    /// </summary>
    /// <remarks>
    /// An unknown kind stays itself.
    /// </remarks>
    public static string DisplayName(string kind)
    {
        return kind switch
        {
            "xlsx" => "MS Excel",
            "json" => "JSON",
            "yaml" => "YAML",
            "trx" => "TRX",
            "junit" => "JUnit",
            DatabaseKind => "a database",
            _ => kind
        };
    }

    /// <summary>
    /// Known output kinds.
    /// </summary>
    public static readonly IReadOnlySet<string> KnownKinds = new HashSet<string>()
    {
        "xlsx",
        "json",
        "yaml",
        "trx",
        "junit",
        DatabaseKind,
    };
}
