/*
 * Telemetry event for one command run. It records the length of the command text and, when known,
 * row and column counts, duration, and provider with its version. Fields that are never assigned
 * stay null.
 */
namespace OBVATO.Cat.Core.Telemetry.Events;

public class InvokeCommandEvent : TelemetryEvent
{
    public override string EventCode => "invoke_command";

    public int? RowCount { get; set; }

    public int? ColumnCount { get; set; }

    public int CommandTextLength { get; set; }
    
    public TimeSpan? CommandDuration { get; set; }


    public string? Provider { get; set; }
    public int? ProviderVersion { get; set; }

    public InvokeCommandEvent()
    {
    }
}
