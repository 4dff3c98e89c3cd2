/*
 * Base for outputs that write test results into a database table or stored procedure. The
 * constructor gets an open connection from the subclass and hands it to the initializer, which
 * reads the target object's columns or parameters. Initialize then insists that at least one was
 * read and matches each one to CAT execution properties by synonym name, with an optional "C_"
 * prefix. The resulting mappings build up in DatabaseColumnMappings for subclasses to use when
 * writing.
 */
using Serilog;
using OBVATO.Cat.Core.Exceptions;
using OBVATO.Cat.Core.Executors;
using OBVATO.Cat.Core.Outputs.Utils;
using OBVATO.Cat.Core.Projects;
using OBVATO.Cat.Core.Providers;
using OBVATO.Cat.Core.Utils.Synonyms;

namespace OBVATO.Cat.Core.Outputs;

public abstract class DatabaseOutput : Output
{
    public DataSourceDefinition DataSource { get; }
    protected readonly DatabaseOutputType databaseOutputType;
    protected readonly OutputDatabaseObjectInitializer initializer;
    /// <summary>
    /// Starts empty and is only appended to by AddMappings, never cleared, so each call to
    /// Initialize adds a further full set of mappings.
    /// </summary>
    protected List<DatabaseColumnMapping> DatabaseColumnMappings = [];

    public DatabaseOutput
    (
        DataSourceDefinition dataSource,
        DatabaseOutputType databaseOutputType,
        string tableOrProcedureName,
        ILogger logger,
        OutputDatabaseObjectInitializer outputDatabaseObjectInitializer
    )
    : base(logger)
    {
        // Only the initializer is null-checked; dataSource may be null, which is why the error
        // messages read its name with ?. .
        ArgumentNullException.ThrowIfNull(outputDatabaseObjectInitializer, nameof(outputDatabaseObjectInitializer));

        initializer = outputDatabaseObjectInitializer;

        DataSource = dataSource;
        this.databaseOutputType = databaseOutputType;

        // This abstract call runs inside the base constructor, before any derived constructor
        // body, so an override can rely only on DataSource and databaseOutputType, which are set
        // just above.
        object openConnection = GetOpenConnection();
        try
        {
            initializer.Initialize(openConnection, databaseOutputType, tableOrProcedureName);
        }
        catch
        {
            (openConnection as IDisposable)?.Dispose();
            // Before this rethrow the connection is disposed, but only when Initialize failed; on
            // success it stays open and this constructor does not dispose it.
            throw;
        }
    }

    protected abstract object GetOpenConnection();

    protected void AddMappings()
    {
        // Every column or parameter is tested against every execution-property synonym set, so a
        // name found in several sets gets one mapping per set.
        foreach (ColumnOrParameter columnOrParameter in initializer.ColumnsOrParameters)
        {
            foreach (CatName catName in CatSynonym.GetExecutionPropertiesSynonyms())
            {
                SynonymSet synonyms = CatSynonym.GetSynonyms(catName);
                if (synonyms.Contains(columnOrParameter.Name))
                {
                    DatabaseColumnMappings.Add(new DatabaseColumnMapping(catName, columnOrParameter));
                }
                else if (columnOrParameter.Name.ToUpper().StartsWith("C_") && synonyms.Contains(columnOrParameter.Name[2..]))
                {
                    // The prefixed form is tried only when the plain name did not match: "C_Foo"
                    // (or "c_Foo", since the check upper-cases it) is tested as "Foo".
                    DatabaseColumnMappings.Add(new DatabaseColumnMapping(catName, columnOrParameter));
                }
            }
        }
    }

    public override void Initialize()
    {
        // The check comes first so that a missing table or procedure fails with a guided message
        // instead of quietly producing no mappings.
        EnsureReadingColumnsSuccess();
        AddMappings();
    }

    private void EnsureReadingColumnsSuccess()
    {
        // An empty list fails only for Table and StoredProcedure; for any other output type this
        // method returns without error.
        if (initializer.ColumnsOrParameters.Count == 0)
        {
            string outputDatabaseObjectName = initializer.DatabaseObjectName.OriginalName;
            if (initializer.DatabaseOutputType == DatabaseOutputType.Table)
            {
                // The user and domain names come from Environment so that integrated-security
                // permission problems can be traced to the account actually running CAT;
                // briefMessage carries the short form.
                string exceptionMessage = $"Failed to read column names for output table \\\"{outputDatabaseObjectName}\\\"\n"
                    + $"Tips for troubleshooting: \n"
                    + $"* Check the table '{outputDatabaseObjectName}' exist. May be a typo in table name? \n"
                    + $"* Did you specify the correct data source? Should it realy be '{DataSource?.Name}'?\n"
                    + $"* Is the source database up and running?\n"
                    + $"* Has CAT process enough permissions? \n"
                    + $"* Troubleshooting tip if you use integrated security: CAT is running as '{Environment.UserName}@{Environment.UserDomainName}'.";
                string briefMessage = $"Failed to read column names for output table.";
                throw new CatException(exceptionMessage, briefMessage);
            }
            if (initializer.DatabaseOutputType == DatabaseOutputType.StoredProcedure)
            {
                string exceptionMessage = $"Failed to read parameter names for output procedure/function \\\"{outputDatabaseObjectName}\\\"\n"
                    + $"Tips for troubleshooting: \n"
                    + $"* Check the procedure/function/package '{outputDatabaseObjectName}' exist. May be a typo in the name? \n"
                    + $"* Did you specify the correct data source? Should it realy be '{DataSource?.Name}'?\n"
                    + $"* Is the source database up and running?\n"
                    + $"* Has CAT process enough permissions? \n"
                    + $"* Troubleshooting tip if you use integrated security: CAT is running as '{Environment.UserName}@{Environment.UserDomainName}'.";
                string briefMessage = $"Failed to read parameter names for output procedure/function.";
                throw new CatException(exceptionMessage, briefMessage);
            }
        }
    }
}
