/*
 * Exposes a session ID and a NextTelemetryOrdinal method. It also holds the signed-in user,
 * effective plan, resolved license key and current limitations, of which the user, key and
 * limitations are nullable.
 */
using OBVATO.Cat.Core.Auth;
using OBVATO.Cat.Core.Instance;
using OBVATO.Cat.Core.Instance.LicenseKeys;
using OBVATO.Cat.Core.Instance.Limitations;

namespace OBVATO.Cat.Core.Telemetry;

public interface ITelemetrySessionInfo
{
    Guid SessionID { get; }
    int NextTelemetryOrdinal();

    AuthenticatedUser? SignedInUser { get; }
    Plan EffectivePlan { get; }
    ResolvedLicenseKey? ResolvedLicenseKey { get; }
    Limitation? CurrentLimitations { get; }
}
