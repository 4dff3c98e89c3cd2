/*
 * Declares two compile-time string constants, resolved and raw, for naming a show view.
 */
namespace OBVATO.Cat.Clients.CatCli.Output;

public static class ShowView
{
  public const string Resolved = "resolved";
  public const string Raw = "raw";
}
