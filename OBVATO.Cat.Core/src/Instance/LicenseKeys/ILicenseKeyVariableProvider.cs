/*
 * Supplies one string value through GetValue.
 */
namespace OBVATO.Cat.Core.Instance.LicenseKeys;

public interface ILicenseKeyVariableProvider
{
    string GetValue();
}
