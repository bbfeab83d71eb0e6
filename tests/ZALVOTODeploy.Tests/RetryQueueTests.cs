/*
 * Tests the retry queue for deployments that failed because the computer could not be reached.
 * Deploy seeds a one-step package and a deployment to one computer whose offline setting either
 * asks for retries or does not. Retries reads the queue back as "name package running" triples.
 * The tests check that only retry-enabled computers are queued, that a pass keeps the entry while
 * the name does not resolve and deploys anew once it does, and that old entries are dropped.
 */
using System;
using System.Collections;
using System.Net;
using System.Reflection;
using QuabeNix.Runner;
using QuabeNix.ZALVOTODeploy;
using QuabeNix.ZALVOTODeploy.Deployments;
using Xunit;
using static ZALVOTODeploy.Tests.UpdatePackageLibraryTests;

namespace ZALVOTODeploy.Tests
{
	public class RetryQueueTests
	{
		static void Deploy(int id, string computer, int offlineStatusId, DeploymentStatus status)
		{
			// insert or ignore lets Deploy be called more than once per data folder while the
			// shared package rows are created only once.
			DeployDb.Execute("insert or ignore into PackageDefinitions (PackageDefinitionId, Timeout) values (1, 5)");
			DeployDb.Execute("insert or ignore into Packages (PackageId, Name, PackageDefinitionId) values (1, 'Echo', 1)");
			DeployDb.Execute("insert or ignore into PackageSteps (PackageStepId, PackageDefinitionId, Type, CommandText) values (1, 1, 'Command', 'echo')");
			// Offline setting 1 asks for retries; setting 2 does not.
			DeployDb.Execute("insert or ignore into OfflineStatus (OfflineStatusId, Retry) values (1, 1), (2, 0)");
			DeployDb.Execute("insert into Deployments (DeploymentId, PackageId, PackageDefinitionId, Status, OfflineStatusId) values (@0, 1, 1, @1, @2)", id, status, offlineStatusId);
			// Computer rows start Queued for a queued deployment and Failed otherwise, so the
			// failed cases need no earlier run.
			DeployDb.Execute("insert into DeploymentComputers (DeploymentId, Name, HostName, Status) values (@0, @1, @1, @2)", id, computer,
				status == DeploymentStatus.Queued ? DeploymentComputerStatus.Queued : DeploymentComputerStatus.Failed);
		}

		/// <summary>
		/// Gives "retry-pc 1 False" for one waiting entry and an empty string when the queue is
		/// empty.
		/// </summary>
		static string Retries() => string.Join(",", DeployDb.Rows("select c.Name, p.PackageId, p.IsRunning from RetryQueuePackages p join RetryQueueComputers c using (RetryQueueComputerId)")
			.ConvertAll(row => string.Join(" ", row.ItemArray)));

		static DeploymentStatus Status(int id) => DeployDb.Value<DeploymentStatus>("select Status from Deployments where DeploymentId = @0", id);

		[Fact]
		public void OfflineComputerIsQueuedWhenItsOfflineSettingAsksForRetries()
		{
			TestData.NewDataFolder();
			Deploy(1, "retry-pc", 1, DeploymentStatus.Queued);
			Deploy(2, "noretry-pc", 2, DeploymentStatus.Queued);
			var server = new Server();
			server.Start();
			try
			{
				TestData.WaitFor(() => Status(1) == DeploymentStatus.Failed && Status(2) == DeploymentStatus.Failed && Retries() != "", "the offline runs");
				// Both runs fail, but only retry-pc, under the retrying setting, is queued, and it
				// is not marked running.
				Assert.Equal("retry-pc 1 False", Retries());
			}
			finally
			{
				server.Stop();
			}
		}

		[Fact]
		public void RetryRequeuesWhileOfflineAndDeploysAgainOnceTheComputerResolves()
		{
			TestData.NewDataFolder();
			Deploy(1, "retry-pc", 1, DeploymentStatus.Failed);
			DeployDb.Execute("insert into RetryQueueComputers (Name) values ('retry-pc')");
			DeployDb.Execute("insert into RetryQueuePackages (RetryQueueComputerId, PackageId) values (1, 1)");
			// The queue is resolved from the registrations and not started, so passes run only
			// when the test calls them.
			var queue = Thread<RetryQueue>();
			// This private collection holds the retries in flight; when it is empty, the pass's
			// retry has finished.
			var running = (ICollection) typeof(RetryQueue).GetField("_deployments", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(queue);
			using (TestData.Enterprise())
			{
				try
				{
					TestData.RunPass(queue);
					TestData.WaitFor(() => running.Count == 0, "the offline retry");
					// The name still does not resolve, so the entry stays, its LastTry is set, and
					// no deployment is added.
					Assert.Equal("retry-pc 1 False", Retries());
					Assert.Equal(1, DeployDb.Value<int>("select count(*) from RetryQueueComputers where LastTry is not null"));
					Assert.Equal(1, DeployDb.Value<int>("select count(*) from Deployments"));

					Program.Info.ReplaceRegistration<ITargetHostNameService>(() => new Loopback());
					TestData.RunPass(queue);
					TestData.WaitFor(() => Retries() == "", "the retry");
					var server = new Server();
					server.Start();
					try
					{
						// The retry produced deployment 2, which the started server runs to
						// success on retry-pc.
						TestData.WaitFor(() => Status(2) == DeploymentStatus.Successful, "the new deployment");
						Assert.Equal("retry-pc", DeployDb.Value<string>("select Name from DeploymentComputers where DeploymentId = 2 and Status = @0", DeploymentComputerStatus.Successful));
					}
					finally
					{
						server.Stop();
					}
				}
				finally
				{
					// Puts back the real lookup so later tests resolve names normally.
					Program.Info.ReplaceRegistration<ITargetHostNameService>(() => new TargetHostNameService());
				}
			}
		}

		[Fact]
		public void ExpiredRetriesAreRemovedWithoutTheEnterpriseLicence()
		{
			TestData.NewDataFolder();
			Deploy(1, "retry-pc", 1, DeploymentStatus.Failed);
			Deploy(2, "old-pc", 1, DeploymentStatus.Failed);
			DeployDb.Execute("insert into RetryQueueComputers (Name) values ('retry-pc'), ('old-pc')");
			// The entries are six and eight days old; only the older one is expected to go,
			// together with its computer.
			DeployDb.Execute("insert into RetryQueuePackages (RetryQueueComputerId, PackageId, Created) values (1, 1, @0), (2, 1, @1)", DateTime.Now.AddDays(-6), DateTime.Now.AddDays(-8));
			TestData.RunPass(Thread<RetryQueue>());
			Assert.Equal("retry-pc 1 False", Retries());
			Assert.Equal("retry-pc", DeployDb.Value<string>("select group_concat(Name) from RetryQueueComputers"));
		}

		/// <summary>
		/// Hands back the name unchanged, with the loopback address as its only address and no
		/// aliases.
		/// </summary>
		sealed class Loopback : ITargetHostNameService
		{
			public (IPHostEntry HostEntry, TargetHostName HostName) Lookup(string hostName) =>
				(new IPHostEntry { HostName = hostName, AddressList = new[] { IPAddress.Loopback }, Aliases = new string[0] }, new TargetHostName(hostName));
		}
	}
}
