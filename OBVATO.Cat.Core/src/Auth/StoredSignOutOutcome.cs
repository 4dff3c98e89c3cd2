namespace OBVATO.Cat.Core.Auth;

/// <summary>
/// What removing the stored sign-in resulted in.
/// </summary>
public enum StoredSignOutOutcome
{
    /// <summary>The buyer has been signed out on this machine.</summary>
    SignedOut,

    /// <summary>Nothing was stored on this machine.</summary>
    NothingStored,

    /// <summary>The machine is signed in by the personal access token the variable carries, which nothing here removes.</summary>
    VariableSet
}
