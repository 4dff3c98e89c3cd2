/*
 * Defines two immutable positional records made mostly of optional test and output fields.
 */
using System;

namespace OBVATO.Cat.Core.Telemetry.Events;

/// <summary>
/// Only TestID, TestListID and the five Used flags are non-nullable.
/// </summary>
public record TestTelemetry(Guid TestID,
    Guid TestListID,
    Guid? FirstDataSourceID, Guid? SecondDataSourceGuid, int? FirstQueryLength, int? SecondQueryLength,
    Guid? NamedSetID,
    bool DescriptionUsed, int? DescriptionLength,
    bool TestSuiteUsed, bool TestCaseUsed, bool OrderUsed, string? Expectation,
    int? Timeout, int? MaximumErrorsLogged,
    bool KeyUsed);

/// <summary>
/// Every field except Format and DataSourceGuid is a bool flag.
/// </summary>
public record OutputTelemetry(bool FileUsed, bool PathUsed, string Format,
    bool DatabaseUsed, Guid? DataSourceGuid, bool TableUsed, bool ProcedureUsed);
