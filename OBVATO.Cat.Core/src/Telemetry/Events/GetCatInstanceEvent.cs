/*
 * Telemetry event that adds nothing to the base event except its code, "get_cat_instance".
 */
using Serilog.Events;

namespace OBVATO.Cat.Core.Telemetry.Events;

public class GetCatInstanceEvent : TelemetryEvent
{
    public override string EventCode => "get_cat_instance";

    public GetCatInstanceEvent()
    {
    }
}
