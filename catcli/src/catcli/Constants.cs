/*
 * Four colour codes in hex #RRGGBB form, held as compile-time string constants.
 */
namespace catcli;

public static class Constants
{
  public const string Lipstick = "#C2508B";
  public const string Pink = "#F57DBA";
  public const string Amethyst = "#974EC3";
  public const string Royal = "#5E4DAB";
}
