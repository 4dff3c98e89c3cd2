/*
 * Wraps one settings row as a test definition and reads each setting through a synonym set, so
 * alternative column names such as "Suite" and "Test Suite" reach the same value. Most settings
 * come in pairs. The plain property asks the row to resolve the value and converts it to a type,
 * while the Raw property reads and writes the stored text without resolving it, returning its own
 * fallback text where one is given. Derived properties build the display name and map the
 * free-text expectation onto an ExpectationType. ExpectedRowCount can fall back to the second
 * query's text.
 */
using System.Text;
using OBVATO.Cat.Core.Expectations;
using OBVATO.Cat.Core.Expectations.Utils.SetsComparison;
using OBVATO.Cat.Core.Projects.Lists;
using OBVATO.Cat.Core.Providers;
using OBVATO.Cat.Core.Utils.Synonyms;

namespace OBVATO.Cat.Core.Projects;

/// <summary>
/// Every setter writes through Settings.SetValue into the row passed to the constructor. The three
/// IDs link the definition to its test list, an optional metadata query and an optional template.
/// </summary>
public class TestDefinition : IProjectListItem
{
    /// <summary>
    /// Each instance gets a newly generated ID unless a caller overwrites it.
    /// </summary>
    public Guid TestDefinitionID { get; set; } = Guid.NewGuid();

    public Guid TestListID { get; set; }

    public Guid? MetadataQueryID { get; set; }

    public Guid? TestTemplateID { get; set; }

    public string? Suite => Settings.GetOptionalValue<string>(new("Suite", "Test Suite"));
    public string? SuiteRaw { get => Settings.GetOptionalValue<string>(new("Suite", "Test Suite"), resolve: false); set => Settings.SetValue(new("Suite", "Test Suite"), value); }

    /// <summary>
    /// Order resolves to a nullable int, so a missing order yields null and is left out of
    /// TestFullName.
    /// </summary>
    public int? Order => Settings.GetOptionalValue<int?>(new("Order", "Test Order")); 
    public string? OrderRaw { get => Settings.GetOptionalValue<string>(new("Order", "Test Order"), resolve: false); set => Settings.SetValue(new("Order", "Test Order"), value); }

    public string? TestCase => Settings.GetOptionalValue<string>(new("Test Case"));
    public string? TestCaseRaw { get => Settings.GetOptionalValue<string>(new ("Test Case"), resolve: false); set => Settings.SetValue(new("Test Case"), value); }

    public string Name => Settings.GetRequiredValue<string>(new("Name", "Test Name"));
    public string NameRaw { get => Settings.GetRequiredValue<string>(new("Name", "Test Name"),resolve: false); set => Settings.SetValue(new("Name", "Test Name"), value); }

    /// <summary>
    /// Builds a dotted name from bracketed parts and skips blank ones. For example, Suite "Sales",
    /// Order 2, no Test Case and Name "Totals" give "[Sales].[2].[Totals]". The trailing-dot trim
    /// matters when Name is blank, turning "[Sales]." into "[Sales]".
    /// </summary>
    public string TestFullName
    {
        get
        {
            var testFullName = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(Suite))
            {
                testFullName.Append($"[{Suite}].");
            }
            if (Order is not null)
            {
                testFullName.Append($"[{Order}].");
            }
            if (!string.IsNullOrWhiteSpace(TestCase))
            {
                testFullName.Append($"[{TestCase}].");
            }
            if (!string.IsNullOrWhiteSpace(Name))
            {
                testFullName.Append($"[{Name}]");
            }
            return testFullName.ToString().TrimEnd('.');
        }
    }

    /// <summary>
    /// Uses the same layout as TestFullName but takes the unresolved text, so Order appears exactly
    /// as typed rather than as a parsed number.
    /// </summary>
    public string TestFullNameRaw
    {
        get
        {
            var testFullName = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(SuiteRaw))
            {
                testFullName.Append($"[{SuiteRaw}].");
            }
            if (!string.IsNullOrWhiteSpace(OrderRaw))
            {
                testFullName.Append($"[{OrderRaw}].");
            }
            if (!string.IsNullOrWhiteSpace(TestCaseRaw))
            {
                testFullName.Append($"[{TestCaseRaw}].");
            }
            if (!string.IsNullOrWhiteSpace(NameRaw))
            {
                testFullName.Append($"[{NameRaw}]");
            }
            return testFullName.ToString().TrimEnd('.');
        }
    }

    public string? Description => Settings.GetOptionalValue<string>(new("Description"));
    public string? DescriptionRaw { get => Settings.GetOptionalValue<string>(new("Description"), resolve: false); set => Settings.SetValue(new("Description"), value); }

    public string? FirstDataSource => Settings.GetOptionalValue<string?>(CatSynonym.FirstDataSource!);
    public string? FirstDataSourceRaw { get => Settings.GetOptionalValue<string?>(CatSynonym.FirstDataSource!, resolve: false); set => Settings.SetValue(CatSynonym.FirstDataSource!, value); }

    public string? FirstQuery => Settings.GetOptionalValue<string?>(CatSynonym.FirstQuery!);
    public string? FirstQueryRaw { get => Settings.GetOptionalValue<string?>(CatSynonym.FirstQuery!, resolve: false); set => Settings.SetValue(CatSynonym.FirstQuery!, value); }

    public string? SecondDataSource => Settings.GetOptionalValue<string?>(CatSynonym.SecondDataSource!);
    public string? SecondDataSourceRaw { get => Settings.GetOptionalValue<string?>(CatSynonym.SecondDataSource!, resolve: false); set => Settings.SetValue(CatSynonym.SecondDataSource!, value); }

    public string? SecondQuery => Settings.GetOptionalValue<string?>(CatSynonym.SecondQuery!);
    public string? SecondQueryRaw { get => Settings.GetOptionalValue<string?>(CatSynonym.SecondQuery!, resolve: false); set => Settings.SetValue(CatSynonym.SecondQuery!, value); }

    public bool LogNumberOfErrors => Settings.GetOptionalValue<bool>(new("Log Number of Errors"));
    /// <summary>
    /// When the setting is absent, the raw text falls back to "False", the text of default(bool).
    /// </summary>
    public string? LogNumberOfErrorsRaw { get => Settings.GetOptionalValue<string?>(new("Log Number of Errors"), default(bool).ToString(), resolve: false); set => Settings.SetValue(new("Log Number of Errors"), value); }

    public bool OutputDetails => Settings.GetOptionalValue<bool>(new("Output Details"));
    public string? OutputDetailsRaw { get => Settings.GetOptionalValue<string?>(new("Output Details"), default(bool).ToString(), resolve: false); set => Settings.SetValue(new("Output Details"), value); }

    public string Expectation => Settings.GetRequiredValue<string>(new("Expectation"));
    public string ExpectationRaw { get => Settings.GetRequiredValue<string>(new("Expectation"), resolve: false); set => Settings.SetValue(CatSynonym.Expectation!, value); }

    /// <summary>
    /// Only an expectation that resolves to SetRowCount has a row count; any other expectation
    /// returns null before settings are read. An explicit Expected Row Count wins. Otherwise the
    /// second query text is used when it parses as a whole number: Second Query "42" gives 42,
    /// while a SELECT statement gives null.
    /// </summary>
    public long? ExpectedRowCount
    {
        get
        {
            if (ExpectationResolved != nameof(ExpectationType.SetRowCount))
            { 
                return null;
            }

            if (Settings.GetOptionalValue<int?>(new("Expected Row Count", "Expected RowCount"), 
                                                         default) is {} intValue)
            {
                return intValue;
            }
            if (!string.IsNullOrEmpty(SecondQuery) && 
                long.TryParse(SecondQuery, out long secondQueryValue))
            {
                return secondQueryValue;
            }
            return null;
        }
    }
    /// <summary>
    /// Unlike ExpectedRowCount, the fallback returns the second query text without parsing it, so
    /// non-numeric query text is still returned here.
    /// </summary>
    public string? ExpectedRowCountRaw
    {
        get
        {
            if (ExpectationResolved != nameof(ExpectationType.SetRowCount))
            {
                return null;
            }

            if (Settings.GetOptionalValue<string?>(new("Expected Row Count", "Expected RowCount"),
                                                   null, resolve: false) is {} rawString && 
                                                   !String.IsNullOrWhiteSpace(rawString))
            {
                return rawString;
            }

            if (!string.IsNullOrEmpty(SecondQuery)) {
                return SecondQuery;
            }
            return null;
        }
        set => Settings.SetValue(new("Expected Row Count", "Expected RowCount"), value); 
    }

    /// <summary>
    /// Collapses expectation spellings into one name. The three contains forms give "Contains", and
    /// "Sets Match" and "SameData" give "SetsMatch". Any other text has its spaces and underscores
    /// removed and is parsed case-insensitively against ExpectationType, so "set_row count" becomes
    /// "SetRowCount". Text that matches no enum name makes Enum.Parse throw.
    /// </summary>
    public string ExpectationResolved
    {
        get
        {
            if (new SynonymSet("Contains", "First Contains Second", "Second Contains First").Contains(Expectation))
            {
                return "Contains";
            }
            if (new SynonymSet("Sets Match", "SameData").Contains(Expectation))
            {
                return "SetsMatch";
            }

            return Enum.Parse<ExpectationType>(Expectation.Replace(" ", "")
                                                          .Replace("_", ""), true).ToString();
        }
    }

    /// <summary>
    /// Unlike ExpectationResolved, this keeps the direction of a contains check: plain "Contains"
    /// maps to FirstContainsSecond. The synonym checks run before the enum parse, so they take
    /// precedence over it.
    /// </summary>
    public ExpectationType ExpectationType
    {
        get
        {
            if (new SynonymSet("Contains", "First Contains Second").Contains(Expectation))
            {
                return ExpectationType.FirstContainsSecond;
            }
            if (new SynonymSet("Second Contains First").Contains(Expectation))
            {
                return ExpectationType.SecondContainsFirst;
            }
            if (new SynonymSet("Sets Match", "SameData").Contains(Expectation))
            {
                return ExpectationType.SetsMatch;
            }

            return Enum.Parse<ExpectationType>(Expectation.Replace(" ", "")
                                                          .Replace("_", ""), true);
        }
    }

    public int Timeout => Settings.GetOptionalValue<int>(new("Timeout"));
    public string? TimeoutRaw
    {
        // The default argument and the ?? both give "0", so this getter returns "0" rather than
        // null when the setting is absent.
        get => Settings.GetOptionalValue<string?>(new("Timeout"), default(int).ToString(), resolve: false) ?? default(int).ToString();
        set => Settings.SetValue(new("Timeout"), value);
    }

    /// <summary>
    /// An absent setting means that one error is logged.
    /// </summary>
    public int MaximumErrorsLogged => Settings.GetOptionalValue<int>(new("Maximum Errors Logged"), 1);
    public string? MaximumErrorsLoggedRaw
    {
        get => Settings.GetOptionalValue<string?>(new("Maximum Errors Logged"), 1.ToString(), resolve: false) ?? 1.ToString();
        set => Settings.SetValue(new("Maximum Errors Logged"), value);
    }

    private const int maximumSampleColumnLengthDefault = 25;

    /// <summary>
    /// Falls back to 25 characters both when the setting is absent and when it resolves to null.
    /// </summary>
    public int MaximumSampleColumnLength => Settings.GetOptionalValue<int?>(new("Maximum Sample Column Length"),
                                                                             maximumSampleColumnLengthDefault)
                                                    ??
                                                    maximumSampleColumnLengthDefault;
    public string? MaximumSampleColumnLengthRaw
    {
        get => Settings.GetOptionalValue<string?>(new("Maximum Sample Column Length"),
                                                  maximumSampleColumnLengthDefault.ToString(), resolve: false)
                                                  ??
                                                  maximumSampleColumnLengthDefault.ToString();
        set => Settings.SetValue(new("Maximum Sample Column Length"), value);
    }

    public decimal Tolerance => Settings.GetOptionalValue<decimal>(new("Tolerance"));
    public string? ToleranceRaw
    {
        get => Settings.GetOptionalValue<string?>(new("Tolerance"), default(decimal).ToString(), resolve: false) ?? default(decimal).ToString();
        set => Settings.SetValue(new("Tolerance"), value);
    }

    public ToleranceMode ToleranceMode
    {
        // An absent or null mode defaults to "Absolute". The text is parsed case-insensitively, so
        // "absolute" also works, and text matching no ToleranceMode name makes Enum.Parse throw.
        get => Enum.Parse<ToleranceMode>((Settings.GetOptionalValue<string>(new("Tolerance Mode"), "Absolute", resolve: true) ?? "Absolute"), true);
        set => Settings.SetValue(new("Tolerance Mode"), value);
    }

    public string? ToleranceModeRaw
    {
        get => Settings.GetOptionalValue<string>(new("Tolerance Mode"), "Absolute", resolve: false) ?? "Absolute";
        set => Settings.SetValue(new("Tolerance Mode"), value);
    }

    public string? Metadata => Settings.GetOptionalValue<string?>(new("Metadata"));
    public string? MetadataRaw { get => Settings.GetOptionalValue<string?>(new("Metadata"), resolve: false); set => Settings.SetValue(new("Metadata"), value); }

    public string[] Tags
    {
        // Semicolons and commas both separate tags. Entries are trimmed and empty ones dropped, so
        // "a; b,,c" gives a, b and c. The setter stores the tags joined by commas.
        get => Settings.GetOptionalValue<string>(new("Tags"), "")?.Replace(';', ',')?.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? Array.Empty<string>();
        set => Settings.SetValue(new("Tags"), String.Join(',', value));
    }

    public string? TagsRaw
    {
        get => Settings.GetOptionalValue<string>(new("Tags"), "", resolve: false);
        set => Settings.SetValue(new("Tags"), value);
    }

    public string? Key => Settings.GetOptionalValue<string?>(new("Key"));
    public string? KeyRaw { get => Settings.GetOptionalValue<string?>(new("Key"), resolve: false); set => Settings.SetValue(new("Key"), value); }

    /// <summary>
    /// A new set is built on each access; both spellings address the same setting.
    /// </summary>
    private static SynonymSet SortDataSynonyms => new("Sort Data", "Sort My Data");
    public bool SortData => Settings.GetOptionalValue<bool>(SortDataSynonyms);
    public string? SortDataRaw
    {
        get => Settings.GetOptionalValue<string?>(SortDataSynonyms, default(bool).ToString(), resolve: false);
        set => Settings.SetValue(SortDataSynonyms, value);
    }

    public Row Settings { get; }

    /// <summary>
    /// The row becomes the backing store for every setting property; the constructor only assigns
    /// the IDs.
    /// </summary>
    public TestDefinition(Row settings, Guid testListID, Guid? metadataQueryID, Guid? testTemplateID) 
    {
        Settings = settings;
        MetadataQueryID = metadataQueryID;
        TestListID = testListID;
        TestTemplateID = testTemplateID;
    }

    public override string ToString() => TestFullName;
}
