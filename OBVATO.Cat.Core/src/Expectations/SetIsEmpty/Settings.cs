/*
 * Holds the data source, query and error-reporting options for a SetIsEmpty test.
 */
using OBVATO.Cat.Core.Projects;

namespace OBVATO.Cat.Core.Expectations.SetIsEmpty;

public class Settings(DataSourceDefinition dataSource, string query, int maximumErrorsLogged = 1, bool logNumberOfErrors = false, bool outputDetails = false) : ExpectationSettings
{
    public DataSourceDefinition DataSource { get; } = dataSource;

    public string Query
    {
        get;
        set;
    } = query;

    /// <summary>
    /// Limits how many found rows are kept and shown; 0 hides row data from the message.
    /// </summary>
    public int MaximumErrorsLogged
    {
        get;
        set;
    } = maximumErrorsLogged;

    public bool LogNumberOfErrors
    {
        get;
        set;
    } = logNumberOfErrors;

    public bool OutputDetails { get; set; } = outputDetails;
}
