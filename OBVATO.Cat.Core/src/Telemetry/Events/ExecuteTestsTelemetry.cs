/*
 * Record of nullable test id, start/finish times, result text, exception types.
 */
using System;

namespace OBVATO.Cat.Core.Telemetry.Events;

public record ExecuteTestsTelemetry(Guid? TestID, DateTime? Started, DateTime? Finished, string? TestResult,
    string[]? ExceptionTypes);
