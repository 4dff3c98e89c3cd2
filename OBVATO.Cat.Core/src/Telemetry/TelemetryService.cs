/*
 * Collects telemetry events in a thread-safe queue and uploads them later. SaveTelemetryEvent
 * stamps each event with its finish time, instance details and, when a session is set, session
 * attribution, then enqueues it. Flush drains the queue. It serializes each event to JSON, gzips
 * it, drops it if it is empty or too large, and hands the rest to the uploader. The first upload
 * failure switches sending off for the rest of the process. From then on, queued events are still
 * dequeued but discarded. Init should run before saving so events carry the invocation context and
 * host hash.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Autofac;
using OBVATO.Cat.Core;
using OBVATO.Cat.Core.Instance;
using OBVATO.Cat.Core.Instance.InvocationContextChecking;
using OBVATO.Cat.Core.Telemetry.Events;
using Serilog;

namespace OBVATO.Cat.Core.Telemetry;

public class TelemetryService : ITelemetryService
{
    private readonly ILogger logger;
    private readonly ICatInstanceManager catInstanceManager;
    private readonly IDefaultsProvider defaultsProvider;
    private readonly ITelemetryUploader uploader;
    private InvocationContext? invocationContext;
    private string hostNameHash = "";
    /// <summary>
    /// Guards the host-name hash so it is computed only on the first Init.
    /// </summary>
    private bool isInitialized = false;

    public ITelemetrySessionInfo? Session { get; set; }

    public ConcurrentQueue<TelemetryEvent> Events { get; } = new();
    /// <summary>
    /// Starts true and becomes false after any upload failure. Nothing here sets it back to true.
    /// </summary>
    public bool IsSending { get; private set; } = true;

    public TelemetryService(
        ILogger logger,
        ICatInstanceManager catInstanceManager,
        IDefaultsProvider defaultsProvider,
        ITelemetryUploader uploader)
    {
        this.logger = logger;
        this.catInstanceManager = catInstanceManager;
        this.defaultsProvider = defaultsProvider;
        this.uploader = uploader;
    }

    public void Init(InvocationContext invocationContext)
    {
        // The context is replaced on every call, even after initialization. Events saved before
        // any Init get a null context and an empty host hash.
        this.invocationContext = invocationContext;
        if (isInitialized) return;
        hostNameHash = TelemetryEvent.HashValue(Environment.MachineName);
        isInitialized = true;
    }

    public void Flush()
    {
        try
        {
            // The queue is drained even when sending is off, so undeliverable events do not pile
            // up.
            while (Events.TryDequeue(out var telemetryEvent))
            {
                if (!IsSending) continue;

                var json = Serialize(telemetryEvent);
                if (string.IsNullOrWhiteSpace(json))
                {
                    logger.Debug("Telemetry event {id} produced no JSON; not sent.",
                        telemetryEvent.TelemetryEventID);
                    continue;
                }

                var packed = PackGZip(json);
                // The limit applies to the compressed size, not to the JSON length.
                if (packed.Length > defaultsProvider.MaxTelemetryPayloadBytes)
                {
                    logger.Debug(
                        "Telemetry event {id} is {size} B gzipped, over the {max} B limit; not sent.",
                        telemetryEvent.TelemetryEventID, packed.Length, defaultsProvider.MaxTelemetryPayloadBytes);
                    continue;
                }

                try
                {
                    uploader.Upload(telemetryEvent.TelemetryEventID, packed);
                }
                catch (Exception exception)
                {
                    logger.Debug(exception, "Telemetry upload failed; telemetry is off for this process.");
                    // Later events in this flush, and in later flushes, are dropped by the check
                    // at the top of the loop.
                    IsSending = false;
                }
            }
        }
        catch (Exception exception)
        {
            // Any other failure is logged and swallowed, so telemetry never reaches the caller as
            // an exception.
            logger.Debug(exception, "Telemetry flush exception.");
        }
    }

    public void SaveTelemetryEvent(TelemetryEvent telemetryEvent)
    {
        try
        {
            // The finish time is taken when the event is saved, in UTC, not when it is uploaded.
            telemetryEvent.FinishedOn = DateTime.UtcNow;
            var instanceConfig = catInstanceManager.Config;
            telemetryEvent.Instance = new InstanceTelemetry(
                invocationContext,
                instanceConfig?.InstanceGuid ?? Guid.Empty,
                instanceConfig?.InstallationTimestamp ?? default,
                hostNameHash);
            StampAttribution(telemetryEvent);
            Events.Enqueue(telemetryEvent);
        }
        catch (Exception exception)
        {
            logger.Debug(exception, "Telemetry save event exception.");
        }
    }

    /// <summary>
    /// Stamps one event with its session's identity, ordinal, user, license key, plan and
    /// limitations. Events saved while no session is set stay anonymous.
    /// </summary>
    private void StampAttribution(TelemetryEvent telemetryEvent)
    {
        // Session is read once into a local, so all fields below come from the same session even
        // if the property is reassigned meanwhile.
        var session = Session;
        if (session is null) return;
        // The ordinal is drawn once per event, when it is saved rather than when it is sent,
        // so buffering telemetry across many commands still yields one consecutive sequence.
        telemetryEvent.SessionID = session.SessionID;
        telemetryEvent.Ordinal = session.NextTelemetryOrdinal();
        telemetryEvent.SignedInUser = SignedInUserTelemetry.From(session.SignedInUser);
        telemetryEvent.EffectiveLicenseKey = EffectiveLicenseKeyTelemetry.From(session.ResolvedLicenseKey);
        telemetryEvent.EffectivePlan = session.EffectivePlan;
        telemetryEvent.Limitation = LimitationTelemetry.From(session.CurrentLimitations);
    }

    private string? Serialize(TelemetryEvent telemetryEvent)
    {
        try
        {
            var serializeOptions = new JsonSerializerOptions
            {
                Converters = { new JsonStringEnumConverter() }
            };
            // Serializing as object makes the serializer use the event's runtime type, so subclass
            // properties are included. Enums are written as their names.
            return JsonSerializer.Serialize<object>(telemetryEvent, serializeOptions);
        }
        catch (Exception exception)
        {
            logger.Debug(exception, "Failed to serialize telemetry event {id}.", telemetryEvent.TelemetryEventID);
            return null;
        }
    }

    /// <summary>
    /// Encodes the string as UTF-8 and gzips it into a byte array.
    /// </summary>
    public static byte[] PackGZip(string str)
    {
        using var sourceStream = new MemoryStream(Encoding.UTF8.GetBytes(str));
        using var resultStream = new MemoryStream();
        // The result stream is left open so it can still be read after the gzip stream is closed.
        using var gzipStream = new GZipStream(resultStream, CompressionMode.Compress, true);
        sourceStream.CopyTo(gzipStream);
        // Closing writes the gzip footer. Without this, ToArray would return a truncated stream.
        gzipStream.Close();
        return resultStream.ToArray();
    }
}
