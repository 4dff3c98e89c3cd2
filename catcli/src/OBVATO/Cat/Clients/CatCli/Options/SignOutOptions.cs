/*
 * Declares the signout verb, whose only option sets the logging level as free text, defaulting to
 * None.
 */
using CommandLine;

namespace OBVATO.Cat.Clients.CatCli.Options;

[Verb("signout", HelpText = "Removes the sign-in stored by catcli signin and ends it on CAT Portal.")]
public class SignOutOptions
{
  [Option('l', "loggingLevel", Required = false, HelpText = "How much logging you want to see. Default is 'none', for troubleshooting is recommended 'information'.")]
  public string LoggingLevel { get; set; } = "None";
}
