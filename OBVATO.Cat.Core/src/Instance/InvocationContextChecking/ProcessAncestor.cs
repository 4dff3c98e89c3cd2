namespace OBVATO.Cat.Core.Instance.InvocationContextChecking;

/// <summary>
/// One process above the current one: its id, its own parent's id (0 when unknown) and its name without extension.
/// </summary>
public sealed record ProcessAncestor(int ProcessId, int ParentProcessId, string Name);
