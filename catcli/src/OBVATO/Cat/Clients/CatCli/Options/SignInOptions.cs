/*
 * Declares the options of the signin verb. All of them are optional, so the parser accepts any mix
 * of email, code, user name and status; the combinations in the help text are not enforced by
 * these attributes.
 */
using CommandLine;

namespace OBVATO.Cat.Clients.CatCli.Options;

[Verb("signin", HelpText = "Signs you in to CAT Portal with a code sent to your email, or shows who is signed in.")]
public class SignInOptions
{
  [Option('l', "loggingLevel", Required = false, HelpText = "How much logging you want to see. Default is 'none', for troubleshooting is recommended 'information'.")]
  public string LoggingLevel { get; set; } = "None";

  [Option('e', "email", Required = false, HelpText = "The address to sign in. Needed by both forms.")]
  public string? Email { get; set; }

  [Option('c', "code", Required = false, HelpText = "The code from the mail. With it the command finishes the sign-in.")]
  public string? Code { get; set; }

  [Option('u', "userName", Required = false, HelpText = "User name for a new CAT Portal account. Optional: without it the name is made from the email. Not used when the account already exists. Only without --code.")]
  public string? UserName { get; set; }

  /// <summary>
  /// Status carries no SetName, so the parser lets it appear with the other options.
  /// </summary>
  [Option('s', "status", Required = false, HelpText = "Show who is signed in. Alone.")]
  public bool Status { get; set; }
}
