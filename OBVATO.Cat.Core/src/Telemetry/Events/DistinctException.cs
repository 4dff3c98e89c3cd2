namespace OBVATO.Cat.Core.Telemetry.Events;

/// <summary>
/// One exception chain as it occurred in a run: its fingerprint (the hash of the recorded chain),
/// the chain, how many test results carried it and how many distinct tests.
/// </summary>
public record DistinctException(string Fingerprint, List<ExceptionInfo> Chain, int Occurrences, int Tests);
