/*
 * Telemetry event for reloading data sources and tests, with its own event code.
 */
namespace OBVATO.Cat.Core.Telemetry.Events;

internal class ReloadDataSourcesAndTestsEvent : OpenProjectEvent
{
    public override string EventCode => "reload_datasources_and_tests";
}
