using OBVATO.Cat.Core.Utils.Extensions;

namespace OBVATO.Cat.Core.Telemetry.Events;

/// <summary>
/// One exception of a chain: its type, message and stack trace.
/// </summary>
public record ExceptionInfo(string Type, string Message, string? StackTrace)
{
    /// <summary>
    /// One entry per exception in the chain, the outermost first, followed by its inner exceptions.
    /// </summary>
    public static List<ExceptionInfo> FromChain(Exception exception)
    {
        return exception.GetInnerExceptions()
            .Select(e => new ExceptionInfo(e.GetType().FullName ?? e.GetType().Name, e.Message, e.StackTrace))
            .ToList();
    }
}
