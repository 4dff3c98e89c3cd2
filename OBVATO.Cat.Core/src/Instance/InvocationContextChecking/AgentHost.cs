namespace OBVATO.Cat.Core.Instance.InvocationContextChecking;

/// <summary>
/// The AI agent that runs CAT on the user's behalf; the version is null when the agent does not tell it.
/// </summary>
public sealed record AgentHost(string Name, string? Version);
