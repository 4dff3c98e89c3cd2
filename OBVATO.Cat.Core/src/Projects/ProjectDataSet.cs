/*
 * Defines the in-memory shape of a project as a DataSet named "Project" with eight typed tables.
 * The constructor builds every table through AddTable, which registers it in the set and adds its
 * columns in the order given, so each table's column order follows the argument order. Each table
 * is also exposed through a get-only property assigned once here, so callers reach tables without
 * looking them up by name.
 */
using System.Data;
using OBVATO.Cat.Core.Projects.DataSet.Names;

namespace OBVATO.Cat.Core.Projects;

/// <summary>
/// The project as editable tables: lists, data sources, tests, outputs and settings, with the
/// columns that <see cref="OBVATO.Cat.Core.Projects.DataSet.Names"/> name.
/// </summary>
public class ProjectDataSet : System.Data.DataSet
{
    /// <summary>
    /// The base constructor gives the DataSet its name, "Project".
    /// </summary>
    public ProjectDataSet() : base("Project")
    {
        // The two "Get List of ... from" tables share the same four columns: provider, connection
        // string, query and name.
        GetListOfDataSourcesFrom = AddTable("GetListOfDataSourcesFrom",
            (GetListOfDataSourcesFromColumns.Provider, typeof(string)),
            (GetListOfDataSourcesFromColumns.ConnectionString, typeof(string)),
            (GetListOfDataSourcesFromColumns.Query, typeof(string)),
            (GetListOfDataSourcesFromColumns.Name, typeof(string)));

        GetListOfTestsFrom = AddTable("GetListOfTestsFrom",
            (GetListOfTestsFromColumns.Provider, typeof(string)),
            (GetListOfTestsFromColumns.ConnectionString, typeof(string)),
            (GetListOfTestsFromColumns.Query, typeof(string)),
            (GetListOfTestsFromColumns.Name, typeof(string)));

        NamedSetsDefinition = AddTable("NamedSetsDefinition",
            (NamedSetsDefinitionColumns.Name, typeof(string)),
            (NamedSetsDefinitionColumns.DataSource, typeof(string)),
            (NamedSetsDefinitionColumns.Query, typeof(string)));

        DataSources = AddTable("DataSources",
            (DataSourcesColumns.Name, typeof(string)),
            (DataSourcesColumns.Provider, typeof(string)),
            (DataSourcesColumns.ConnectionString, typeof(string)),
            (DataSourcesColumns.Sheets, typeof(string)));

        // Order, Timeout and MaximumErrorsLogged are int and ReadOnly is bool, so those cells hold
        // typed values; like every column here they allow DBNull, which leaves a value unset.
        Tests = AddTable("Tests",
            (TestsColumns.TestID, typeof(Guid)),
            (TestsColumns.Suite, typeof(string)),
            (TestsColumns.Order, typeof(int)),
            (TestsColumns.TestCase, typeof(string)),
            (TestsColumns.Name, typeof(string)),
            (TestsColumns.Description, typeof(string)),
            (TestsColumns.FirstDataSource, typeof(string)),
            (TestsColumns.FirstQuery, typeof(string)),
            (TestsColumns.SecondDataSource, typeof(string)),
            (TestsColumns.SecondQuery, typeof(string)),
            (TestsColumns.Expectation, typeof(string)),
            (TestsColumns.Timeout, typeof(int)),
            (TestsColumns.MaximumErrorsLogged, typeof(int)),
            (TestsColumns.Key, typeof(string)),
            (TestsColumns.Metadata, typeof(string)),
            (TestsColumns.Tags, typeof(string)),
            (TestsColumns.ReadOnly, typeof(bool)));

        // TestsOutput reuses the TestID column name of Tests, so its rows can be matched to test
        // rows by the same Guid.
        TestsOutput = AddTable("TestsOutput",
            (TestsColumns.TestID, typeof(Guid)),
            (TestsOutputColumns.TestResult, typeof(string)),
            (TestsOutputColumns.Message, typeof(string)),
            (TestsOutputColumns.RawMessage, typeof(string)),
            (TestsOutputColumns.StartTime, typeof(DateTime)),
            (TestsOutputColumns.EndTime, typeof(DateTime)),
            (TestsOutputColumns.Duration, typeof(TimeSpan)),
            (TestsOutputColumns.ExceptionMessage, typeof(string)),
            (TestsOutputColumns.ExceptionTypes, typeof(string)));

        // Outputs has one text column for each output setting, all of them optional.
        Outputs = AddTable("Outputs",
            (OutputsColumns.Format, typeof(string)),
            (OutputsColumns.Path, typeof(string)),
            (OutputsColumns.File, typeof(string)),
            (OutputsColumns.Database, typeof(string)),
            (OutputsColumns.Table, typeof(string)),
            (OutputsColumns.StoredProcedure, typeof(string)));

        // A plain key/value table with both columns as text.
        Settings = AddTable("Settings",
            (SettingsColumns.Key, typeof(string)),
            (SettingsColumns.Value, typeof(string)));
    }

    public DataTable GetListOfDataSourcesFrom { get; }
    public DataTable GetListOfTestsFrom { get; }
    public DataTable NamedSetsDefinition { get; }
    public DataTable DataSources { get; }
    public DataTable Tests { get; }
    public DataTable TestsOutput { get; }
    public DataTable Outputs { get; }
    public DataTable Settings { get; }

    /// <summary>
    /// Tables.Add throws when the set already has a table of that name, and Columns.Add throws on a
    /// repeated column name, so each name may appear only once.
    /// </summary>
    private DataTable AddTable(string name, params (string Name, Type Type)[] columns)
    {
        DataTable table = Tables.Add(name);
        foreach (var (columnName, type) in columns)
        {
            table.Columns.Add(columnName, type);
        }

        return table;
    }
}
