/*
 * License key operations: set or clear.
 */
namespace OBVATO.Cat.Core.Telemetry.Events;

public enum LicenseKeyOperation
{
    Set,
    Clear
}
