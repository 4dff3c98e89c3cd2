namespace OBVATO.Cat.Core.Auth;

/// <summary>
/// Reads, reserves and gives back the checks the buyer is entitled to, by calling the portal's checks calls.
/// </summary>
public interface IPortalChecksClient
{
    /// <summary>
    /// Reads the checks for the buyer's current day.
    /// </summary>
    Task<PortalChecksAnswer> ReadAsync(int utcOffsetMinutes, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reserves up to <paramref name="checks"/> of the checks this machine is entitled to. Returns granted
    /// zero when the buyer has no checks left.
    /// </summary>
    Task<PortalChecksTakeAnswer> TakeAsync(int checks, int utcOffsetMinutes, CancellationToken cancellationToken = default);

    /// <summary>
    /// Puts <paramref name="checks"/> of an unused reservation back against the <paramref name="day"/> it was reserved for.
    /// </summary>
    Task GiveBackAsync(int checks, DateOnly day, CancellationToken cancellationToken = default);
}
