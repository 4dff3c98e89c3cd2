/*
 * Record structs hold values parsed from a configuration header. The data source, test and query
 * entries share one shape: name, provider, connection string and query, plus a settings
 * dictionary. Three key wrappers record the name of a section key, and one record holds the root
 * thread setting.
 */
using System.Collections.Generic;

namespace OBVATO.Cat.Core.Projects.ParsedObjects;

public record struct ListOfDataSources(string? Name = null, string? Provider = null, string? ConnectionString = null, string? Query = null)
{
    /// <summary>
    /// Settings gets a new empty dictionary when the primary constructor runs, unless an init
    /// assignment replaces it.
    /// </summary>
    public Dictionary<string, object> Settings { get; init; } = new Dictionary<string, object>();
}

public record struct ListOfTests(string? Name = null, string? Provider = null, string? ConnectionString = null, string? Query = null)
{
    public Dictionary<string, object> Settings { get; init; } = new Dictionary<string, object>();
}

public record struct ListOfQueries(string? Name = null, string? Provider = null, string? ConnectionString = null, string? Query = null)
{
    public Dictionary<string, object> Settings { get; init; } = new Dictionary<string, object>();
}

public record struct DataSources(string DataSourcesKeyName)
{
    /// <summary>
    /// This is false only for a null key name, as in a default instance.
    /// </summary>
    public readonly bool HasDataSourcesKey => DataSourcesKeyName != null;
}


public record struct Tests(string TestsKeyName)
{
    public readonly bool HasTestsKey => TestsKeyName != null;
}

public record struct Queries(string QueriesKeyName)
{
    public readonly bool HasQueriesKey => QueriesKeyName != null;
}

public record struct RootScalarSettings(string Threads);
