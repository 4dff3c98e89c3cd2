namespace OBVATO.Cat.Core.Instance.LicenseKeys;

/// <summary>
/// The texts about a licence key that CAT will not use.
/// </summary>
public static class LicenseKeyMessages
{
    /// <summary>
    /// The key in the <c>CAT_LICENSE_KEY</c> variable is set but cannot be used; the run stops before any sign-in.
    /// </summary>
    public static string VariableNotUsable(ResolvedLicenseKey key)
    {
        string firstLine = key.Status == LicenseKeyStatus.Expired
            ? $"The license key in the {EnvironmentLicenseKeyVariableProvider.VariableName} environment variable expired on {key.ValidTo:yyyy-MM-dd}."
            : $"The license key in the {EnvironmentLicenseKeyVariableProvider.VariableName} environment variable cannot be used ({key.Status}).";

        return firstLine + "\n" +
               $"Set a valid key in the variable, or remove the variable and run: catcli signin --email <your email>";
    }
}
