namespace OBVATO.Cat.Core.Providers;

/// <param name="Timestamp">The date‑time of the message</param>
/// <param name="Message">The text of the message</param>
public record CommandMessage(DateTime Timestamp, string Message)
{
}
