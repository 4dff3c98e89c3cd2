/*
 * A telemetry event, with code set_registration_key, that carries a registration key, empty by
 * default.
 */
namespace OBVATO.Cat.Core.Telemetry.Events;

public class SetRegistrationKeyEvent : TelemetryEvent
{
    public override string EventCode => "set_registration_key";

    public string RegistrationKey { get; set; } = "";
}
