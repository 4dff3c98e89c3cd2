namespace OBVATO.Cat.Core.Instance.Limitations;

/// <summary>
/// What a prepare got, in checks and as one shared unit: <c>Granted</c> keeps what was left of the cat user's day and the
/// rest of the job's own currency goes unused. <c>Source</c> is where the checks came from; <c>Status</c> is the balance
/// after the grant, which the caller reports to the web app, and <c>null</c> when the machine never counted it.
///
/// <c>Day</c> and <c>Tracked</c> are the machine's own — the day the grant was taken on and whether it counted one at all —
/// which is what makes giving a task's unspent checks back safe.
/// </summary>
public sealed record ChecksGrant(int UserId, int Requested, int Granted, ChecksSource Source, ChecksStatus Status, DateOnly Day, bool Tracked);
