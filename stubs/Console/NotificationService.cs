// Stand-in for the console program's notification service: it records each notification instead of mailing it.
using System;
using System.IO;
using System.Linq;
using QuabeNix.ZALVOTODeploy.Deployments;

namespace QuabeNix.ZALVOTODeploy.Reports
{
	public sealed class NotificationService : MarshalByRefObject, INotificationServiceBase
	{
		static readonly object Lock = new object();

		public void Enqueue(DeploymentId deploymentId) => Write($"Deployment {deploymentId}");

		public void Enqueue(ScheduleId scheduleId, DeploymentId[] deploymentIds) =>
			Write($"Schedule {scheduleId} Deployments {string.Join(",", deploymentIds.Select(id => id.ToString()))}");

		public void Shutdown() { }

		public override object InitializeLifetimeService() => null;

		static void Write(string line)
		{
			lock (Lock)
				File.AppendAllText(Path.Combine(AppInfo.Entry.CompanyCommonAppDataFolder, "Notifications.log"), $"{DateTime.Now:s} {line}{Environment.NewLine}");
		}

		static int Main() => 0;
	}
}
