using System;

namespace OBVATO.Cat.Core.Telemetry.Events;

/// <param name="QueryLength">In characters</param>
public record NamedSetTelemetry(Guid NamedSetID, Guid? DataSourceID, int? QueryLength, int? NumberOfRows);
