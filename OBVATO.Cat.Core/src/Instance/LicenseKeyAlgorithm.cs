/*
 * License key algorithm versions with explicit numbers from 0 to 3, where Unknown is 3.
 */
namespace OBVATO.Cat.Core.Instance;

public enum LicenseKeyAlgorithm
{
    Version1 = 0,
    Version2 = 1,
    Version3 = 2,
    Unknown = 3
}
