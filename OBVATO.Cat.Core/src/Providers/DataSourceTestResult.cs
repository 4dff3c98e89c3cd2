using System;

namespace OBVATO.Cat.Core.Providers;

/// <summary>
/// Result of testing a data source connection.
/// </summary>
public sealed record DataSourceTestResult(
    string Name,
    string Provider,
    bool Success,
    string Message,
    TimeSpan Duration);
