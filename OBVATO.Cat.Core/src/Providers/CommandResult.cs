/*
 * Bundles a command's result table, timestamped messages and exception into one record.
 */
using System.Data;

namespace OBVATO.Cat.Core.Providers;

public record CommandResult(
    DataTable Data,
    IEnumerable<CommandMessage> Messages,
    Exception Exception
)
{
}
