/*
 * Parses a license key string into a ResolvedLicenseKey.
 */
namespace OBVATO.Cat.Core.Instance.LicenseKeys;

public interface ILicenseKeyParser
{
    ResolvedLicenseKey ParseKey(string key);
}
