/*
 * Contract for turning a licence key string into LicenseKeyInfo.
 */
namespace OBVATO.Cat.Core.Instance;

public interface ILicenseKeyParser
{
    LicenseKeyInfo ParseKey(string key);
}
