
/*
 * Holds the email and password that SignInCommand passes to the sign-in call.
 */
namespace OBVATO.Cat.Core.Commands;

internal class SignInCommandParameters : CatCommandParameters
{
    public string Email { get; set; }
    public string Password { get; set; }

    public SignInCommandParameters(string email, string password)
    {
        Email = email;
        Password = password;
    }
}
