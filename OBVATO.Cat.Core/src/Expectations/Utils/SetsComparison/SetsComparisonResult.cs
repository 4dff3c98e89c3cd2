/*
 * Holds a set comparison's outcome, its errors and its key columns.
 */
namespace OBVATO.Cat.Core.Expectations.Utils.SetsComparison;

public record SetsComparisonResult(
    bool SetsMatch,
    ErrorCollection Errors,
    KeyColumnsLocation KeyColumnsLocation,
    string? CustomMessage = null)
{
    /// <summary>
    /// A custom message wins; otherwise the errors' text, or a match notice when there are none.
    /// </summary>
    public string Message => CustomMessage ?? (Errors.Any()
        ? Errors.ToString()
        : "The sets match.");
}
