/*
 * Detects an agent host and returns it as a nullable AgentHost.
 */
namespace OBVATO.Cat.Core.Instance.InvocationContextChecking;

public interface IAgentHostDetector
{
    AgentHost? Detect();
}
