using OBVATO.Cat.Core.Exceptions;

namespace OBVATO.Cat.Core.Outputs.Utils;

/// <summary>
/// Prepares the database object an output writes to: parses its name, fills in the connection's
/// default schema when none was written, creates the built-in table or procedure when it is
/// missing, and reads its columns or parameters. Each database supplies its own finder, creators
/// and retrievers.
/// </summary>
public abstract class OutputDatabaseObjectInitializer
{
    private readonly DatabaseObjectNameParser databaseObjectNameParser;
    private readonly DefaultSchemaFinder defaultSchemaFinder;
    private readonly OutputTableCreator outputTableCreator;
    private readonly OutputProcedureCreator outputProcedureCreator;
    private readonly TableStructureRetriever tableStructureRetriever;
    private readonly ProcedureStructureRetriever procedureStructureRetriever;

    protected OutputDatabaseObjectInitializer(
        DatabaseObjectNameParser databaseObjectNameParser,
        DefaultSchemaFinder defaultSchemaFinder,
        OutputTableCreator outputTableCreator,
        OutputProcedureCreator outputProcedureCreator,
        TableStructureRetriever tableStructureRetriever,
        ProcedureStructureRetriever procedureStructureRetriever)
    {
        this.databaseObjectNameParser = databaseObjectNameParser;
        this.defaultSchemaFinder = defaultSchemaFinder;
        this.outputTableCreator = outputTableCreator;
        this.outputProcedureCreator = outputProcedureCreator;
        this.tableStructureRetriever = tableStructureRetriever;
        this.procedureStructureRetriever = procedureStructureRetriever;
    }

    /// <summary>Columns of the table or parameters of the procedure, in their order; empty when none could be read.</summary>
    public List<ColumnOrParameter> ColumnsOrParameters { get; private set; } = [];

    /// <summary>The object's name, with the default schema filled in. Set by <see cref="Initialize"/>.</summary>
    public DatabaseObjectName DatabaseObjectName { get; private set; } = null!;

    public DatabaseOutputType DatabaseOutputType { get; private set; }

    /// <summary>
    /// Runs on the output's open connection, which stays open afterwards.
    /// </summary>
    public void Initialize(object openConnection, DatabaseOutputType databaseOutputType, string name)
    {
        ArgumentNullException.ThrowIfNull(openConnection);

        DatabaseOutputType = databaseOutputType;

        DatabaseObjectName parsedName = databaseObjectNameParser.Parse(name);
        if (parsedName.SchemaName == null)
        {
            // The number of provided parts stays as written, so callers can still tell that the
            // schema was not given.
            parsedName = new DatabaseObjectName(parsedName.OriginalName, parsedName.CatalogName,
                defaultSchemaFinder.FindDefaultSchema(openConnection), parsedName.ObjectName, parsedName.NumberOfProvidedParts);
        }
        DatabaseObjectName = parsedName;

        switch (databaseOutputType)
        {
            case DatabaseOutputType.Table:
                outputTableCreator.CreateDefaultTableIfNotExists(openConnection, DatabaseObjectName);
                ColumnsOrParameters = tableStructureRetriever.GetColumnNames(openConnection, DatabaseObjectName).ToList();
                break;
            case DatabaseOutputType.StoredProcedure:
                outputProcedureCreator.CreateDefaultProcedureIfNotExists(openConnection, DatabaseObjectName);
                ColumnsOrParameters = procedureStructureRetriever.GetParameterNames(openConnection, DatabaseObjectName).ToList();
                break;
            default:
                throw CatException.Safe("Unknown database output object type.");
        }
    }
}
