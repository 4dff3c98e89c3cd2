namespace OBVATO.Cat.Core.Instance.InvocationContextChecking;

/// <summary>
/// Finds the AI coding agent that runs CAT, from the environment variables the agents set for the commands they start.
/// The generic <c>AI_AGENT</c> (read first) and <c>AGENT</c> (read last) variables name the agent themselves; the others
/// are the agents' own.
/// Returns null when no agent is found.
/// </summary>
public class AgentHostDetector : IAgentHostDetector
{
    private static readonly (string Variable, string Name)[] KnownAgents =
    [
        ("CLAUDECODE", "Claude Code"),
        ("CLAUDE_CODE", "Claude Code"),
        ("CODEX_SANDBOX", "Codex CLI"),
        ("CODEX_THREAD_ID", "Codex CLI"),
        ("GEMINI_CLI", "Gemini CLI"),
        ("CURSOR_AGENT", "Cursor"),
        ("COPILOT_AGENT", "GitHub Copilot"),
        ("COPILOT_CLI", "GitHub Copilot CLI"),
        ("GOOSE_TERMINAL", "Goose"),
        ("OPENCODE", "opencode"),
        ("AUGMENT_AGENT", "Augment"),
        ("CLINE_ACTIVE", "Cline"),
        ("QWEN_CODE", "Qwen Code"),
        ("ANTIGRAVITY_AGENT", "Antigravity")
    ];

    public AgentHost? Detect()
    {
        if (Named(Read("AI_AGENT")) is { } aiAgent)
        {
            return new AgentHost(aiAgent, null);
        }

        foreach (var (variable, name) in KnownAgents)
        {
            if (Read(variable) != null)
            {
                return new AgentHost(name, null);
            }
        }

        // AGENT is a broad name, so it is read last.
        if (Named(Read("AGENT")) is { } agent)
        {
            return new AgentHost(agent, null);
        }

        return Read("AI_AGENT") != null || Read("AGENT") != null ? new AgentHost("Unknown agent", null) : null;
    }

    /// <summary>
    /// The agent's name from a generic variable; "1" or "true" only says that some agent runs.
    /// </summary>
    private static string? Named(string? value)
        => value == null || value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase) ? null : value;

    private static string? Read(string variable)
    {
        try
        {
            string? value = Environment.GetEnvironmentVariable(variable);
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
        catch
        {
            return null;
        }
    }
}
