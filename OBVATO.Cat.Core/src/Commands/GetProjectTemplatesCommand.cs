using OBVATO.Cat.Core.Projects.Templates;
using OBVATO.Cat.Core.Telemetry;
using OBVATO.Cat.Core.Telemetry.Events;
using Serilog;

namespace OBVATO.Cat.Core.Commands;

/// <summary>
/// Lists the project templates on this machine and, online, those the portal has that this machine lacks.
/// </summary>
internal class GetProjectTemplatesCommand : CatCommand
{
    private readonly IProjectTemplatesManager projectTemplatesManager;

    public GetProjectTemplatesCommand(ILogger logger, ITelemetryService telemetryService, IProjectTemplatesManager projectTemplatesManager)
        : base(logger, telemetryService)
    {
        this.projectTemplatesManager = projectTemplatesManager;
    }

    public List<ProjectTemplate> Templates { get; private set; } = new();

    protected override string CommandName => "get_project_templates";
    protected override string ErrorMessage => "Failed to get the project templates.";

    private GetProjectTemplatesCommandParameters Parameters => CatCommandParameters as GetProjectTemplatesCommandParameters
                                                              ?? throw new Exception("Expected GetProjectTemplatesCommandParameters");

    protected override void CreateTelemetryEvent()
    {
        telemetryEvent = new GetProjectTemplatesEvent { Online = Parameters.Online };
    }

    protected override void PerformJob()
    {
        List<ProjectTemplate> templates = projectTemplatesManager.GetOfflineTemplates().ToList();

        if (Parameters.Online)
        {
            // A template on this machine is listed once, as it is here; the portal adds the ones this machine does not have.
            var localCodes = new HashSet<string>(templates.Select(t => t.TemplateCode.Trim()), StringComparer.OrdinalIgnoreCase);
            templates.AddRange(projectTemplatesManager.GetOnlineTemplates().Where(t => !localCodes.Contains(t.TemplateCode.Trim())));
        }

        Templates = templates;
    }

    protected override void CollectTelemetry()
    {
        GetProjectTemplatesEvent getProjectTemplatesEvent = telemetryEvent as GetProjectTemplatesEvent ?? throw new Exception();
        getProjectTemplatesEvent.TemplateCount = Templates.Count;
    }
}
