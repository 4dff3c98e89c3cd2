using OBVATO.Cat.Core.Instance.LicenseKeys;

namespace OBVATO.Cat.Core.Auth;

/// <summary>
/// The texts that tell the buyer what to do when the portal will not take their sign-in.
/// </summary>
public static class PortalAuthMessages
{
    /// <summary>
    /// A personal access token set but the portal will not take it - it is wrong, expired or revoked.
    /// </summary>
    public static string TokenRejected(PortalToken? token, string patsUrl)
    {
        // Any token that is not from the token file is treated as the variable's, and so is a null
        // token, so a rejection with nothing resolved still points at CAT_PORTAL_TOKEN.
        if (token == null || token.Source != PortalTokenSource.TokenFile)
        {
            return
                $"The personal access token in CAT_PORTAL_TOKEN was rejected by the portal - it is invalid, expired or revoked.\n" +
                $"Set a valid token in the variable, or remove the variable and run: catcli signin --email <your email>\n" +
                $"Portal: {patsUrl}";
        }
        
        // Only a token read from the token file carries an email worth showing, so the sign-in
        // command can be given with it filled in.
        return
            $"The sign-in of {token.Email} is no longer valid - it expired or was revoked.\n" +
            $"Sign in again: catcli signin --email {token.Email}";
    }

    /// <summary>
    /// The one answer for "nobody is signed in": no stored sign-in, no variable.
    /// </summary>
    public static string NotSignedIn(string patsUrl)
        => $"Nobody is signed in to CAT Portal on this machine.\n" +
           $"Sign in with a code sent to your email (a new email gets an account): catcli signin --email <your email>\n" +
           $"Or use a personal access token: create one at {patsUrl} (Developer -> Personal access tokens) and set it as the CAT_PORTAL_TOKEN environment variable.";

    /// <summary>
    /// The key on this machine is not one CAT will use and nobody is signed in.
    /// </summary>
    public static string NotSignedInKeyNotValid(ResolvedLicenseKey key, string getLicenseUrl)
    {
        // Shared with SignedInKeyNotValid so both messages open with the same words about the key.
        string firstLine = KeyNotValidFirstLine(key);

        // An expired key "no longer unlocks"; any other status "does not unlock", since it never
        // did.
        return
            (firstLine + ", so it " + (key.Status == LicenseKeyStatus.Expired ? "no longer unlocks" : "does not unlock") + " CAT.") + "\n" +
            $"To stay on the Enterprise plan, set the renewed key: catcli instance --setLicenseKey \"<your key>\"\n" +
            $"How to renew: {getLicenseUrl}\n" +
            $"To continue on the Starter or Team plan instead, sign in with a code sent to your email: " +
            $"catcli signin --email <your email>";
    }

    /// <summary>
    /// The key is set and the sign-in is valid, but the key is not one CAT will use, so the sign-in decides the plan.
    /// </summary>
    public static string SignedInKeyNotValid(ResolvedLicenseKey key)
        => KeyNotValidFirstLine(key) + "; CAT runs on the plan of the sign-in.";

    /// <summary>
    /// Only an expired key has a date worth showing; every other status is named as it stands, for
    /// example "cannot be used (Revoked)".
    /// </summary>
    private static string KeyNotValidFirstLine(ResolvedLicenseKey key)
        => key.Status == LicenseKeyStatus.Expired
            ? $"The license key on this machine expired on {key.ValidTo:yyyy-MM-dd}"
            : $"The license key on this machine cannot be used ({key.Status})";

    /// <summary>
    /// The stored sign-in is no longer readable. Put right by signing in.
    /// </summary>
    public static string TokenFileUnreadable(string path)
        => "The stored sign-in in " + path + " cannot be read.\n" +
           $"Sign in again: catcli signin --email <your email>";
}
