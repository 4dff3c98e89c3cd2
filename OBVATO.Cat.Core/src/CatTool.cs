/*
 * Enumerates the kinds of Cat tool front ends and runtimes.
 */
namespace OBVATO.Cat.Core;

public enum CatTool
{
    PowerShellModule,
    CatCli,
    Gui,
    Worker,
    Python
}
