using QuabeNix.ZALVOTODeploy.Deployments;

namespace QuabeNix.ZALVOTODeploy.Reports
{
	// Remoting contract of the console program's notification service, which runs in its own AppDomain.
	public interface INotificationServiceBase
	{
		void Enqueue(DeploymentId deploymentId);
		void Enqueue(ScheduleId scheduleId, DeploymentId[] deploymentIds);
		void Shutdown();
	}
}
