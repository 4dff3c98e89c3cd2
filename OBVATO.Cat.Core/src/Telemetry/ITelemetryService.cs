/*
 * Holds a settable telemetry session and is initialized from an InvocationContext. It saves
 * telemetry events and flushes them on request.
 */
using OBVATO.Cat.Core.Instance.InvocationContextChecking;
using OBVATO.Cat.Core.Telemetry.Events;

namespace OBVATO.Cat.Core.Telemetry;

public interface ITelemetryService
{
    ITelemetrySessionInfo Session { get; set; }
    void Init(InvocationContext invocationContext);
    void SaveTelemetryEvent(TelemetryEvent telemetryEvent);
    void Flush();
}
