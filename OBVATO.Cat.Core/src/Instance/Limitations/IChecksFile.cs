/*
 * Offers the same Read, Take and GiveBack as a counter, plus Ensure, each keyed by a user id.
 */
namespace OBVATO.Cat.Core.Instance.Limitations;

public interface IChecksFile
{
    void Ensure(int userId);
    ChecksStatus Read(int userId);
    ChecksGrant Take(int userId, int requested);
    void GiveBack(ChecksGrant grant, int unused);
}
