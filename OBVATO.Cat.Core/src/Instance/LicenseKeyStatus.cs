/*
 * Outcome of the date and signature checks on a parsed licence key.
 */
namespace OBVATO.Cat.Core.Instance;

public enum LicenseKeyStatus
{
    Valid,
    Expired,
    Future,
    Incorrect
}
