namespace OBVATO.Cat.Core.Outputs.Utils;

/// <summary>
/// A table or procedure name as written in the output definition, split into its parts.
/// Parts that were not written are null until the initializer fills in the default schema.
/// </summary>
public class DatabaseObjectName
{
    public DatabaseObjectName(string name, string? catalogName, string? schemaName, string objectName, int elementsCount)
    {
        OriginalName = name;
        CatalogName = catalogName;
        SchemaName = schemaName;
        ObjectName = objectName;
        NumberOfProvidedParts = elementsCount;
    }

    /// <summary>The name exactly as written, quotes included.</summary>
    public string OriginalName { get; }

    public string? CatalogName { get; }

    public string? SchemaName { get; }

    /// <summary>The table or procedure itself, without quotes.</summary>
    public string ObjectName { get; }

    /// <summary>How many parts the written name had: 1 (object), 2 (schema.object) or 3 (catalog.schema.object).</summary>
    public int NumberOfProvidedParts { get; }

    /// <summary>
    /// The known parts joined by dots, e.g. "db.dbo.CatTestResult" or "dbo.CatTestResult".
    /// </summary>
    public override string ToString()
    {
        return string.Join(".", new[] { CatalogName, SchemaName, ObjectName }.Where(p => p != null));
    }
}
