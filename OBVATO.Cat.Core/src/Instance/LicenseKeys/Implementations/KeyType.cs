/*
 * Kinds of key: unknown, registration key or license key.
 */
namespace OBVATO.Cat.Core.Instance.LicenseKeys.Implementations
{
    public enum KeyType
    {
      Unknown, RegistrationKey, LicenseKey
    }
}
