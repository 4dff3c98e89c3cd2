/*
 * How far a scan got: incomplete, complete, or a subset only.
 */
namespace OBVATO.Cat.Core.Telemetry.Events;

public enum ScanOutcome
{
    Incomplete,
    Complete,
    SubsetOnly
}
