using OBVATO.Cat.Core.Auth;
using Serilog;

namespace OBVATO.Cat.Core.Instance.Limitations;

/// <summary>
/// Counts CAT checks for a plan limit. Against CAT Portal, the plan and the count live on the server
/// under the signed-in account. Without a connection, the per-machine
/// <see cref="ChecksFile"/> is used instead.
/// </summary>
internal sealed class ChecksCounter : IChecksCounter {
    private IPortalChecksClient portalChecks;
    private IChecksFile checksFile;
    private TimeProvider timeProvider;
    private ILogger logger;

    public ChecksCounter(
        IPortalChecksClient portal,
        IChecksFile file,
        TimeProvider timeProvider,
        ILogger logger) {
        this.portalChecks = portal;
        this.checksFile = file;
        this.timeProvider = timeProvider;
        this.logger = logger;
    }

    /// <summary>
    /// Reads the signed-in account's current count from CAT Portal, or null when there is no limit.
    /// When the portal cannot be reached, this machine's file count is read.
    /// </summary>
    public ChecksStatus? Read(int userId) {
        try {
            // Task.Run keeps the blocking wait off any captured synchronization context, so the
            // sync-over-async call cannot deadlock on it.
            PortalChecksAnswer answer = Task.Run(() => portalChecks.ReadAsync(UtcOffsetMinutes()))
                .GetAwaiter().GetResult();

            // No limit from the portal means the account is unlimited, which is reported as null.
            return answer.Limit is int limit
                ? new ChecksStatus(answer.Used, limit, answer.ResetsAt, ChecksSource.Portal)
                : null;
        }
        catch (Exception ex) when (IsUnreachable(ex)) {
            // There is still a chance to connect: fall back to this machine's count.
            this.logger.Information("CAT Portal could not be reached for the count of checks; reading this machine's count. {Reason}", ex.Message);
            // Only errors that are not sign-in errors fall back; sign-in exceptions propagate to
            // the caller.
            return this.checksFile.Read(userId);
        }
    }

    /// <summary>
    /// Takes checks for a run from CAT Portal, whose count spans all of the account's machines.
    /// </summary>
    public ChecksGrant Take(int userId, int requested) {
        try {
            PortalChecksTakeAnswer answer = Task.Run(() =>
                    this.portalChecks.TakeAsync(requested, UtcOffsetMinutes()))
                .GetAwaiter().GetResult();

            int? limit = answer.Count.Limit;
            // The grant is clamped to 0..requested, so a portal answer outside that range cannot
            // grant more than asked or a negative amount.
            return limit is int fromPortal
                ? new ChecksGrant(userId, requested, Math.Clamp(answer.Granted, 0, requested),
                    ChecksSource.Portal,
                    new ChecksStatus(answer.Count.Used, fromPortal, answer.Count.ResetsAt, ChecksSource.Portal),
                    answer.Count.Day, true)
                : new ChecksGrant(userId, requested, requested, ChecksSource.Portal, null, answer.Count.Day, false);
        }
        catch (Exception ex) when (IsUnreachable(ex)) {
            // There is still a chance to connect: fall back to this machine's count.
            this.logger.Information("CAT Portal could not be reached for the checks of this run; this machine's count decides. {Reason}", ex.Message);
            // The file count covers this machine only, not the account's other machines.
            return this.checksFile.Take(userId, requested);
        }
    }

    /// <summary>Gives back what a run did not use of its own accord.</summary>
    public void GiveBack(ChecksGrant grant, int unused) {
        // Zero or negative amounts and untracked grants are ignored, so giving back never adds
        // checks.
        if (unused <= 0 || !grant.Tracked) {
            return;
        }

        try {
            if (grant.Source == ChecksSource.Portal) {
                // The grant's day is passed so that checks return to the day they were taken, even
                // after midnight.
                Task.Run(() => this.portalChecks.GiveBackAsync(unused, grant.Day))
                    .GetAwaiter().GetResult();
                return;
            }

            // Grants taken from the file go back to the file; a grant's source decides where it
            // returns.
            this.checksFile.GiveBack(grant, unused);
        }
        catch (Exception ex) {
            // The checks stay used; a logged failure, never a crash over giving checks back.
            this.logger.Debug(ex, "Giving {Unused} checks back failed.", unused);
        }
    }

    /// <summary>
    /// The client machine's offset from UTC in minutes, for the server's day boundary.
    /// </summary>
    private int UtcOffsetMinutes() {
        // Rounded to whole minutes; for example, an offset of +5:30 gives 330.
        return (int)Math.Round(this.timeProvider.GetLocalNow().Offset.TotalMinutes);
    }

    /// <summary>The portal could not be reached for an environmental reason; no sign-in error.</summary>
    private static bool IsUnreachable(Exception ex) {
        // Every other exception, including a server error, is treated as unreachable and leads to
        // the machine count.
        return ex is not (NotAuthenticatedException or SessionSignedOutException);
    }
}
