/*
 * Key kinds recognized from the type field of version 1 keys.
 */
namespace OBVATO.Cat.Core.Instance;

public enum KeyType
{
    Unknown,
    RegistrationKey,
    LicenseKey
}
