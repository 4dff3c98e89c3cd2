/*
 * Telemetry event for fetching project templates: whether it ran online, plus an optional count of
 * templates.
 */
namespace OBVATO.Cat.Core.Telemetry.Events;

public class GetProjectTemplatesEvent : TelemetryEvent
{
    public override string EventCode => "get_project_templates";

    public bool Online { get; set; }

    public int? TemplateCount { get; set; }

    public GetProjectTemplatesEvent()
    {
    }
}
