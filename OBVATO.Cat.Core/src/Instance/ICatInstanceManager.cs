/*
 * Exposes the instance's Config and ResolvedLicenseKey. It also declares Init, Reload, and
 * SetLicenseKey, which returns a string.
 */
using OBVATO.Cat.Core.Instance.LicenseKeys;

namespace OBVATO.Cat.Core.Instance;

public interface ICatInstanceManager
{
    void Init();
    void Reload();
    CatInstanceConfig Config { get; }
    ResolvedLicenseKey ResolvedLicenseKey { get; }
    string SetLicenseKey(string licenseKey);
}
