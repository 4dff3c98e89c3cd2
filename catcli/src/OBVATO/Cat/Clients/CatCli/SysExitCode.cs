namespace OBVATO.Cat.Clients.CatCli;

/// <summary>
/// Process exit codes shared by the catcli commands.
/// </summary>
public static class SysExitCode
{
    /// <summary>The command did what it was asked.</summary>
    public const int Success = 0;
}
