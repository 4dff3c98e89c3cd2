/*
 * Sends one gzipped telemetry payload per call to the portal's telemetry endpoint as multipart
 * form data. The portal URL and the client timeout are fixed in the constructor from the defaults
 * provider, and every upload reuses the same HttpClient.
 */
using OBVATO.Cat.Core;

namespace OBVATO.Cat.Core.Telemetry;

/// <summary>
/// Posts telemetry to the CAT portal. Keeps the base URL and timeout here so
/// <see cref="TelemetryService"/> stays portal-agnostic.
/// </summary>
public class HttpTelemetryUploader : ITelemetryUploader
{
    private readonly HttpClient client;
    private readonly string portalUrl;

    public HttpTelemetryUploader(IDefaultsProvider defaultsProvider)
    {
        portalUrl = defaultsProvider.CatPortalUrl;
        client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(defaultsProvider.TelemetryTimeoutSeconds)
        };
    }

    public void Upload(Guid telemetryEventID, byte[] gzippedPayload)
    {
        var fileContent = new ByteArrayContent(gzippedPayload);
        fileContent.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("application/gzip");
        using var formContent = new MultipartFormDataContent
        {
            { new StringContent(telemetryEventID.ToString()), "eventID" },
            { fileContent, "file", $"{telemetryEventID}.json.gz" }
        };
        // Blocks until the async post completes. The event ID travels both in the query string and
        // as a form field, and the file is named after it.
        using var response = client
            .PostAsync($"{portalUrl}/api/telemetry/gzip?eventID={telemetryEventID}", formContent)
            .GetAwaiter()
            .GetResult();
        // A non-success status throws, as does a timeout in the post above, so the caller decides
        // what a failed upload means.
        response.EnsureSuccessStatusCode();
    }
}
