/*
 * Where a license key came from: none, stored, or an environment variable.
 */
namespace OBVATO.Cat.Core.Instance.LicenseKeys;

public enum LicenseKeySource
{
    None,
    Stored,
    EnvironmentVariable
}
