/*
 * Starts a real server over a fresh data folder and checks the start-up work. The database file is
 * created, a run left Running is marked Aborted, every expected thread type is registered, and
 * after Stop none of them remain.
 */
using System.IO;
using System.Linq;
using QuabeNix.Service;
using QuabeNix.ZALVOTODeploy;
using QuabeNix.ZALVOTODeploy.Deployments;
using Xunit;

namespace ZALVOTODeploy.Tests
{
	public class ServiceStartTests
	{
		/// <summary>
		/// Type names of the threads that must be running after Start and gone after Stop.
		/// </summary>
		static readonly string[] ThreadNames =
		{
			"AutoDeployVersionApproval", "DatabaseCleanupThread", "ScanAfterDeploymentThread", "FileDetailsRefresh",
			"NotifyRefreshDeploymentsThread", "RepositoryTestThread", "RetryQueue", "SpiceworksCacheThread", "UpdateConsoleUserNames",
			"UpdatePackageLibrary", "StartScheduledDeployments", "StartHeartbeatScheduledDeployments", "DeploymentRunnerThread",
			"DeploymentRunnerWatchdog", "DeploymentCleanup", "UpdateStats"
		};

		[Fact]
		public void StartCreatesTheDatabaseAbortsLeftoverRunsRunsEveryThreadAndStops()
		{
			var folder = TestData.NewDataFolder();
			// A deployment and its computer are left mid-run, as if the service had stopped during
			// a deployment.
			DeployDb.Execute("insert into Deployments (DeploymentId, PackageId, Status) values (7, 1, @0)", DeploymentStatus.Running);
			DeployDb.Execute("insert into DeploymentComputers (DeploymentId, Name, Status) values (7, 'pc1', @0)", DeploymentComputerStatus.InProgress);

			var server = new Server();
			server.Start();
			try
			{
				Assert.True(File.Exists(Path.Combine(folder, "ZALVOTO Deploy", "Deploy.db")));
				var running = ServiceThread.AllThreads.Select(thread => thread.GetType().Name).ToList();
				Assert.All(ThreadNames, name => Assert.Contains(name, running));
				Assert.Equal(DeploymentStatus.Aborted, DeployDb.Value<DeploymentStatus>("select Status from Deployments where DeploymentId = 7"));
				Assert.Equal(DeploymentComputerStatus.Aborted, DeployDb.Value<DeploymentComputerStatus>("select Status from DeploymentComputers where DeploymentId = 7"));
			}
			finally
			{
				server.Stop();
			}
			Assert.DoesNotContain(ServiceThread.AllThreads, thread => ThreadNames.Contains(thread.GetType().Name));
		}
	}
}
