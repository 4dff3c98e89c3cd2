/*
 * Generates tests from one template of a project. PerformJob looks the template up by the ID in
 * the parameters, fails when none matches, runs the generator on that template alone and keeps the
 * first result item, whose test count CollectTelemetry reports.
 */
using System;
using System.Linq;
using OBVATO.Cat.Core.Projects.Loaders;
using OBVATO.Cat.Core.Telemetry.Events;
using OBVATO.Cat.Core.Telemetry;
using Serilog;


namespace OBVATO.Cat.Core.Commands;

internal class GenerateTestsCommand : CatCommand
{
    private readonly ITestGenerator testGenerator;

    public GenerateTestsCommand(ILogger logger, ITelemetryService telemetryService, ITestGenerator testGenerator) : base(logger, telemetryService)
    {
        this.testGenerator = testGenerator;
    }

    protected override string CommandName => "generate_tests";
    public TestGeneratorResultItem? GenerationResults { get; private set; }
    protected override string ErrorMessage => "Failed to generate tests from metadata.";

    /// <summary>
    /// A wrong parameter type throws here; inside PerformJob that failure is logged, recorded and
    /// rethrown by CatCommand.
    /// </summary>
    private GenerateTestsCommandParameters Parameters => CatCommandParameters as GenerateTestsCommandParameters ??
                                                         throw new Exception("Expected GenerateTestsCommandParameters");

    protected override void CollectTelemetry()
    {
        (telemetryEvent as GenerateTestsEvent)!.NumberOfGeneratedTests = GenerationResults?.NumberOfTests;
    }

    protected override void CreateTelemetryEvent()
    {
        telemetryEvent = new GenerateTestsEvent();
    }

    protected override void PerformJob()
    {
        var project = Parameters.Project;

        var template = project.TestTemplates.FirstOrDefault(temp => temp.TestDefinitionID == Parameters.TemplateID)
                       ?? throw new Exception("Test template does not exist.");

        // The list holds only the chosen template, so the first item is its result.
        GenerationResults = testGenerator.GenerateTests(project, [template], ErrorAction.Stop).First();
    }
}
