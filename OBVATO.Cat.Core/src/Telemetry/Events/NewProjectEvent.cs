/*
 * Telemetry event for creating a project: the template code and the creation options. The options
 * are init-only, so they can be set only in an object initializer.
 */
namespace OBVATO.Cat.Core.Telemetry.Events;

public class NewProjectEvent : TelemetryEvent
{

    public string? TemplateCode { get; set; }

    public string? TemplateCodeHash { get; }

    public string? ProjectNameHash { get; }

    public bool Commented { get; init; }

    public bool Overwrite { get; init; }

    public bool Online { get; init; }

    public bool WrapInDirectory { get; init; }

    public override string EventCode => "new_project";
}
