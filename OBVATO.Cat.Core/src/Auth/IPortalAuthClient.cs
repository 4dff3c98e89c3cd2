namespace OBVATO.Cat.Core.Auth;

/// <summary>
/// Talks to the portal's authentication endpoints on behalf of a CAT client.
/// </summary>
public interface IPortalAuthClient
{
    /// <summary>
    /// Signs in with the personal access token. Throws <see cref="NotAuthenticatedException"/> when the token is wrong, expired or revoked.
    /// </summary>
    Task<MeResponse> SignInWithPatAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Exchanges the buyer's email and password for the tokens the portal issues.
    /// </summary>
    Task<TokenResponse> SignInAsync(string email, string password, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads the account the current sign-in belongs to.
    /// </summary>
    Task<MeResponse> GetMeAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Ends the buyer's sign-in by revoking the refresh token.
    /// </summary>
    Task SignOutAsync(string refreshToken, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Creates a portal account; it is confirmed with a code by ConfirmSignUpAsync.
    /// </summary>
    Task<SignUpResult> SignUpAsync(string userName, string email, string password, string passwordRepeat, bool acceptTermsOfUse, bool acceptPrivacyPolicy, CancellationToken cancellationToken = default);

    /// <summary>
    /// Confirms a sign-up with the code the portal sent.
    /// </summary>
    Task<ConfirmSignUpResult> ConfirmSignUpAsync(string email, string code, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends the sign-up code again.
    /// </summary>
    Task<ResendSignUpCodeResult> ResendSignUpCodeAsync(string email, CancellationToken cancellationToken = default);

    /// <summary>
    /// Asks the portal to email the buyer a sign-in code.
    /// </summary>
    Task<EmailCodeRequestResult> RequestEmailCodeAsync(string email, string userName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks the code the portal sent and, when it is the one, signs the buyer in.
    /// </summary>
    Task<EmailCodeConfirmResult> ConfirmEmailCodeAsync(string email, string code, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retires a token by its id; a portal that cannot be reached gives NotAttempted rather than
    /// throwing.
    /// </summary>
    Task<PortalRevokeOutcome> RevokePatAsync(int tokenId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Trades the sign-in the buyer has for a short-lived code that opens it in the web application.
    /// </summary>
    Task<HandoffResponse> CreateHandoffAsync(CancellationToken cancellationToken = default);
}
