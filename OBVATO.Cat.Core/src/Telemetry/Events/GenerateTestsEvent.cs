/*
 * Telemetry event for test generation, coded "generate_tests", with an optional count of generated
 * tests.
 */
using Serilog.Events;

namespace OBVATO.Cat.Core.Telemetry.Events;

internal class GenerateTestsEvent : TelemetryEvent
{
    public override string EventCode => "generate_tests";

    public long? NumberOfGeneratedTests { get; set; }

    public GenerateTestsEvent()
    {
    }
}
