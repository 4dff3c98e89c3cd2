/*
 * License key status: valid, or one of several failure states, or not set.
 */
namespace OBVATO.Cat.Core.Instance.LicenseKeys;

public enum LicenseKeyStatus
{
    Valid,
    Expired,
    Future,
    Incorrect,
    MalformedKey,
    UnsupportedVersion,
    InvalidSignature,
    NotSet
}
