namespace OBVATO.Cat.Core.Instance.LicenseKeys;

/// <summary>
/// Reads the licence key from the <c>CAT_LICENSE_KEY</c> environment variable; null when it is not set.
/// </summary>
public class EnvironmentLicenseKeyVariableProvider : ILicenseKeyVariableProvider
{
    public const string VariableName = "CAT_LICENSE_KEY";

    public string GetValue() => Environment.GetEnvironmentVariable(VariableName);
}
