using System;

namespace OBVATO.Cat.Core.Telemetry.Events;

/// <summary>
/// Telemetry object for datasource list - to collect information about datasources in lists,
/// </summary>
public record DataSourceListTelemetry(string ProviderTypeAndVersion,
                                      Guid DataSourceListID,
                                      bool IsImplicit,
                                      bool NameUsed);


/// <summary>
/// Telemetry object for test list - to collect information about tests in lists.
/// </summary>
public record TestListTelemetry(string ProviderTypeAndVersion,
                                Guid TestListID,
                                bool IsImplicit,
                                bool NameUsed);
    

/// <summary>
/// Telemetry object for query - to collect information about queries.
/// </summary>
public record QueryTelemetry(Guid QueryID,                             
                             Guid? DataSourceID,
                             int? QueryLength,
                             int? NumberOfRows); 
    


/// <summary>
/// Telemetry object for datasource - to collect information about datasources.
/// </summary>
public record DataSourceTelemetry(Guid DataSourceID,
                                  string ProviderTypeAndVersion,
                                  Guid DataSourceListID);


/// <summary>
/// Telemetry object for query list - to collect information about queries in lists.
/// </summary>
public record QueryListTelemetry(string ProviderTypeAndVersion,
                                 Guid QueryListID,
                                 bool IsImplicit,
                                 bool NameUsed);
