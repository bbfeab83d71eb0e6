// Stand-in for the inventory agent's status values.
namespace QuabeNix.Agent
{
	// Red is 0: unreadable status text (AsEnum0) must not count as ready.
	public enum AgentStatus
	{
		Red,
		Green,
		ReadyForRemoteDeployments,
		ReadyForInternalDeployments,
		Connected
	}
}
