using System.Security.Cryptography;
using System.Text;
using OBVATO.Cat.Core.Instance;

namespace OBVATO.Cat.Core.Telemetry.Events;

/// <summary>
/// Base of every telemetry event. The command fills the event's own members; TelemetryService
/// stamps FinishedOn, Instance and the session attribution when the event is saved.
/// </summary>
public abstract class TelemetryEvent
{
    /// <summary>
    /// Names the kind of event for the portal.
    /// </summary>
    public abstract string EventCode { get; }

    /// <summary>
    /// A new ID per event; the upload is named after it.
    /// </summary>
    public Guid TelemetryEventID { get; set; } = Guid.NewGuid();

    public DateTime? FinishedOn { get; set; }

    public InstanceTelemetry? Instance { get; set; }

    /// <summary>
    /// Session ID and Ordinal stay null for events saved while no session is set.
    /// </summary>
    public Guid? SessionID { get; set; }

    public int? Ordinal { get; set; }

    public SignedInUserTelemetry? SignedInUser { get; set; }

    public EffectiveLicenseKeyTelemetry? EffectiveLicenseKey { get; set; }

    public Plan? EffectivePlan { get; set; }

    public LimitationTelemetry? Limitation { get; set; }

    /// <summary>
    /// The chain of the command's failure and of failures while collecting telemetry.
    /// </summary>
    public List<ExceptionInfo> Exceptions { get; set; } = new();

    public List<ReachedLimitTelemetry> ReachedLimits { get; set; } = new();

    /// <summary>
    /// Lower-case hex SHA-256 of the UTF-8 text, so names and emails never travel in clear but
    /// equal values still match. Null is hashed as the empty text.
    /// </summary>
    public static string HashValue(string value)
    {
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
