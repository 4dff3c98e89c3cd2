/*
 * Startup gates: tool permission and version, interactive-only use, authentication, plan, and
 * license key variable.
 */
namespace OBVATO.Cat.Core.Telemetry.Events;

public enum StartupGate
{
    ToolNotAllowed,
    ToolVersionExpired,
    InteractiveOnly,
    NotAuthenticated,
    PlanInsufficient,
    LicenseKeyVariableNotUsable
}
