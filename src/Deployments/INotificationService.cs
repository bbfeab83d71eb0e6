/*
 * Contract for sending a deployment notification and shutting down.
 */
using QuabeNix.ZALVOTODeploy;

namespace QuabeNix.ZALVOTODeploy.Deployments
{
	public interface INotificationService
	{
		void Send(Deployment deployment);
		void ShutdownService();
	}
}
