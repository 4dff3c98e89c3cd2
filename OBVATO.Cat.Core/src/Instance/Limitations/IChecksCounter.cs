/*
 * Per-user checks: read the status, take a grant for a requested count, and give back unused
 * checks.
 */
namespace OBVATO.Cat.Core.Instance.Limitations;

public interface IChecksCounter
{
    ChecksStatus Read(int userId);
    ChecksGrant Take(int userId, int requested);
    void GiveBack(ChecksGrant grant, int unused);
}
