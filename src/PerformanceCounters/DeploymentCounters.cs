using QuabeNix.Performance;

namespace QuabeNix.ZALVOTODeploy.PerformanceCounters
{
	public static class DeploymentCounters
	{
		// Computers being deployed to, server-wide.
		public static readonly InMemoryCounter NumberOfRunningDeployments = new InMemoryCounter();
	}
}
