/*
 * Checks when notifications are produced by reading them back from Notifications.log in the data
 * folder. The first test lets a started server run a deployment to localhost and waits for its
 * notice. The second calls NotificationService.Send directly. It shows that nothing is logged
 * without a mail host and that a schedule's detail report waits until every deployment of the
 * schedule has finished.
 */
using System.IO;
using System.Linq;
using QuabeNix.Net;
using QuabeNix.ZALVOTODeploy;
using QuabeNix.ZALVOTODeploy.Deployments;
using Xunit;

namespace ZALVOTODeploy.Tests
{
	public class NotificationServiceTests
	{
		static string[] Lines(string folder)
		{
			var file = Path.Combine(folder, "Notifications.log");
			// Drops everything up to the first space of each line, so "x Deployment 4" reads
			// "Deployment 4". A missing file gives an empty array, so polling can start before any
			// notice exists.
			return File.Exists(file) ? File.ReadAllLines(file).Select(line => line.Substring(line.IndexOf(' ') + 1)).ToArray() : new string[0];
		}

		[Fact]
		public void FinishedDeploymentIsRecordedByTheConsoleServiceInItsAppDomain()
		{
			var folder = TestData.NewDataFolder();
			// A mail host name is needed for anything to be logged, as the second test shows.
			MailServerSettings.Current.HostName = "mail.example";
			DeployDb.Execute("insert into Packages (PackageId, Name, PackageDefinitionId) values (1, 'P', 1)");
			DeployDb.Execute("insert into PackageDefinitions (PackageDefinitionId, Timeout) values (1, 5)");
			DeployDb.Execute("insert into Deployments (DeploymentId, PackageId, PackageDefinitionId, SendNotify) values (4, 1, 1, 1)");
			DeployDb.Execute("insert into DeploymentComputers (DeploymentId, Name) values (4, 'localhost')");
			using (TestData.Enterprise())
			{
				var server = new Server();
				server.Start();
				try
				{
					TestData.WaitFor(() => Lines(folder).Length > 0, "the notification");
				}
				finally
				{
					server.Stop();
				}
			}
			Assert.Equal(new[] { "Deployment 4" }, Lines(folder));
		}

		[Fact]
		public void DetailReportWaitsForTheWholeScheduleAndNothingIsSentWithoutMail()
		{
			var folder = TestData.NewDataFolder();
			DeployDb.Execute("insert into Schedules (ScheduleId, SendNotify, SendNotifyType) values (1, 1, 'ScheduleDeploymentsDetailReportNotificationDefinition')");
			DeployDb.Execute("insert into Deployments (DeploymentId, PackageId, ScheduleId, Status) values (1, 1, 1, 4), (2, 2, 1, 2)");
			DeployDb.Execute("insert into Deployments (DeploymentId, PackageId, Status, SendNotify) values (3, 1, 4, 1)");
			var service = new NotificationService(ScheduleDataManager.Current, DeploymentDataManager.Current);
			Deployment Open(int id) => DeploymentDataManager.Current.Open(new DeploymentId(id));
			using (TestData.Enterprise())
			{
				try
				{
					// There is no mail host yet, so this send leaves no line; the single line
					// asserted below comes from the second send of deployment 3.
					service.Send(Open(3));
					MailServerSettings.Current.HostName = "mail.example";
					// Deployment 2 of the same schedule is still at status 2, so the schedule's
					// report is held back.
					service.Send(Open(1));
					service.Send(Open(3));
					TestData.WaitFor(() => Lines(folder).Length > 0, "the deployment's notification");
					Assert.Equal(new[] { "Deployment 3" }, Lines(folder));

					// With deployment 2 moved to status 5, sending it releases one report naming
					// both deployments of the schedule.
					DeployDb.Execute("update Deployments set Status = 5 where DeploymentId = 2");
					service.Send(Open(2));
					TestData.WaitFor(() => Lines(folder).Length > 1, "the schedule's notification");
					Assert.Equal(new[] { "Deployment 3", "Schedule 1 Deployments 1,2" }, Lines(folder));
				}
				finally
				{
					service.ShutdownService();
				}
			}
		}
	}
}
