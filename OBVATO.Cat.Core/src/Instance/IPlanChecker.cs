/*
 * Contract for choosing the Plan granted by parsed licence information.
 */
namespace OBVATO.Cat.Core.Instance;

public interface IPlanChecker
{
    Plan GetPlan(LicenseKeyInfo licenseKeyInfo);
}
