/*
 * Uploads a gzipped payload under a telemetry event ID.
 */
namespace OBVATO.Cat.Core.Telemetry;

public interface ITelemetryUploader
{
    void Upload(Guid telemetryEventID, byte[] gzippedPayload);
}
