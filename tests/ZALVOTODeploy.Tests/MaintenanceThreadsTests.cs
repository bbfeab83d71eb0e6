/*
 * Drives the service's maintenance threads one pass at a time against a fresh data folder and
 * checks what each pass leaves in the database and on disk. Most tests start a real server so the
 * threads exist in ServiceThread.AllThreads. Pass<T> then runs the single instance of a thread
 * type on demand instead of waiting for its own timer. The tests cover deployment cleanup and
 * database compaction, weekly stats, the runner watchdog, and the licence restore done by the
 * database cleanup thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using QuabeNix.License;
using QuabeNix.Service;
using QuabeNix.ZALVOTODeploy;
using QuabeNix.ZALVOTODeploy.Deployments;
using Xunit;

namespace ZALVOTODeploy.Tests
{
	public class MaintenanceThreadsTests
	{
		// Runs the test against the threads of a started server; their own timers are minutes away.
		static void WithServer(Action test)
		{
			var server = new Server();
			server.Start();
			// Stop sits in finally so a failed assertion still shuts the threads down; otherwise
			// they would keep running against the next test's data folder.
			try { test(); } finally { server.Stop(); }
		}

		/// <summary>
		/// Single throws unless exactly one thread of type T is registered, so this works only
		/// inside WithServer, after Start and before Stop.
		/// </summary>
		static void Pass<T>() where T : ServiceThread => TestData.RunPass(ServiceThread.AllThreads.OfType<T>().Single());

		// Package 1 with an empty definition, queued as deployment 1 to the given computers.
		static void Queue(string computers)
		{
			DeployDb.Execute("insert into Packages (PackageId, Name, PackageDefinitionId) values (1, 'a', 1)");
			DeployDb.Execute("insert into PackageDefinitions (PackageDefinitionId, Timeout) values (1, 5)");
			DeployDb.Execute("insert into Deployments (DeploymentId, PackageId, PackageDefinitionId) values (1, 1, 1)");
			// computers is a raw SQL values list of (DeploymentId, Name) tuples, such as "(1,
			// 'localhost')". Because the other ids are fixed, Queue can be called only once per
			// data folder.
			DeployDb.Execute($"insert into DeploymentComputers (DeploymentId, Name) values {computers}");
		}

		[Fact]
		public void CleanupDeletesOldDeploymentsAndUnreferencedOutputFilesAndCompactsTheDatabase()
		{
			var output = Path.Combine(TestData.NewDataFolder(), "ZALVOTO Deploy", "Output");
			Directory.CreateDirectory(output);
			foreach (var name in new[] { "old.txt", "new.txt", "orphan.txt" })
				File.WriteAllText(Path.Combine(output, name), name);
			// Deployment 1 is 40 days old and deployment 2 five days old, so a 30-day limit
			// removes only the first.
			DeployDb.Execute("insert into Deployments (DeploymentId, PackageId, Status, Created) values (1, 1, 4, @0), (2, 1, 5, @1)", DateTime.Now.AddDays(-40), DateTime.Now.AddDays(-5));
			// The large hex error on deployment 1's computer fills many database pages, so
			// deleting it leaves free pages for the freelist check below.
			DeployDb.Execute("insert into DeploymentComputers (DeploymentComputerId, DeploymentId, Name, Error) values (1, 1, 'a', hex(randomblob(100000))), (2, 2, 'b', null)");
			// The steps reference old.txt and new.txt; no step references orphan.txt.
			DeployDb.Execute("insert into DeploymentComputerSteps (DeploymentComputerId, OutputFile) values (1, 'old.txt'), (2, 'new.txt')");
			WithServer(() =>
			{
				// With zero days no deployment is deleted, as the unchanged step count shows, yet
				// orphan.txt is still removed as unreferenced.
				DeploymentSettings.Current.CleanupDays = 0;
				Pass<DeploymentCleanup>();
				Assert.Equal(2, DeployDb.Value<int>("select count(*) from DeploymentComputerSteps"));
				Assert.Equal(new[] { "new.txt", "old.txt" }, Directory.GetFiles(output).Select(Path.GetFileName).OrderBy(n => n));

				DeploymentSettings.Current.CleanupDays = 30;
				Pass<DeploymentCleanup>();
				// The database cleanup gives the deleted rows' pages back.
				Assert.NotEqual(0, DeployDb.Value<int>("pragma freelist_count"));
				Pass<DatabaseCleanupThread>();
				Assert.Equal(0, DeployDb.Value<int>("pragma freelist_count"));
			});
			// The remaining ids of the three tables are concatenated, so "222" means only
			// deployment 2, its computer 2 and that computer's step survived.
			Assert.Equal("222", DeployDb.Value<string>("select (select group_concat(DeploymentId) from Deployments) || (select group_concat(DeploymentId) from DeploymentComputers) || (select group_concat(DeploymentComputerId) from DeploymentComputerSteps)"));
			Assert.Equal(new[] { "new.txt" }, Directory.GetFiles(output).Select(Path.GetFileName));
		}

		[Fact]
		public void StatsRecordPackageCountsAndFinishedComputersOsWeekly()
		{
			TestData.NewDataFolder();
			// Together with package 1 from Queue, the expected PT counts 2,1,1 match packages 1
			// and 2 without a library id, package 3 with one, and package 4 with one and auto
			// download.
			DeployDb.Execute("insert into Packages (PackageId, Name, LibraryPackageId, IsAutoDownload) values (2, 'b', null, 0), (3, 'c', 7, 0), (4, 'd', 8, 1)");
			Queue("(1, 'localhost'), (1, '127.0.0.1')");
			// This zero-count row for another OS must not appear in the OS stat, which holds a
			// single entry.
			DeployDb.Execute("insert into OsStats (Version, Architecture, Type, Count) values ('Windows 7', 32, 2, 0)");
			WithServer(() =>
			{
				// Both computers must be finished before stats are gathered, since the OS count of
				// 2 comes from them.
				TestData.WaitFor(() => DeployDb.Value<int>("select Status from Deployments") == (int) DeploymentStatus.Successful, "the deployment");
				Pass<UpdateStats>();
				// A second pass must not add another row, which the exact two-entry comparison
				// below checks.
				Pass<UpdateStats>();
			});
			var version = Environment.OSVersion.VersionString;
			var stats = DeployDb.Rows("select Key, [Values] from Stats where Key in ('PT', 'OS')").Select(row => row.Get<string>("Key") + row.Get<string>("Values"));
			Assert.Equal(new[] { "PT[2,1,1]", $"OS[\"{version}\",64,{(int) Environment.OSVersion.Platform},2]" }, stats);
		}

		[Fact]
		public void WatchdogInterruptsAStalledCycleOnlyWhileDeploymentsWait()
		{
			TestData.NewDataFolder();
			Queue("(1, 'localhost')");
			// The runner's cycle blocks where it builds the deployment's computer runners.
			var strategy = Program.Info.Resolve<DeployWorkLoadStrategy>();
			var blocked = new ManualResetEventSlim();
			// Only the first resolve signals and then blocks forever. Every later resolve gets the
			// real strategy, so the cycle after an interrupt runs normally.
			Program.Info.ReplaceRegistration(() =>
			{
				if (!blocked.IsSet)
				{
					blocked.Set();
					Thread.Sleep(Timeout.Infinite);
				}
				return strategy;
			});
			try
			{
				WithServer(() =>
				{
					var runner = ServiceThread.AllThreads.OfType<DeploymentRunnerThread>().Single();
					// Waits until the runner's cycle is parked inside the factory.
					Assert.True(blocked.Wait(TimeSpan.FromSeconds(30)));
					// Six minutes without a heartbeat, as if the cycle had been stuck that long.
					typeof(DeploymentRunnerThread).GetField("_heartbeatTicks", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(runner, DateTime.UtcNow.AddMinutes(-6).Ticks);
					DeployDb.Execute("update Deployments set Status = 4");
					Pass<DeploymentRunnerWatchdog>();
					// Gives any interrupt time to land before the heartbeat is checked, since a
					// new cycle would have refreshed it.
					Thread.Sleep(500);
					Assert.True(runner.LastHeartbeatUtc < DateTime.UtcNow.AddMinutes(-5), "an idle runner is left alone");

					// Status 2 counts as waiting. This pass therefore interrupts the blocked
					// sleep, and the runner's next cycle refreshes its heartbeat within five
					// seconds.
					DeployDb.Execute("update Deployments set Status = 2");
					Pass<DeploymentRunnerWatchdog>();
					TestData.WaitFor(() => runner.LastHeartbeatUtc > DateTime.UtcNow.AddMinutes(-1), "the next cycle", 5);
				});
			}
			finally
			{
				// Puts back a plain registration for later tests, even when an assertion failed.
				Program.Info.ReplaceRegistration(() => strategy);
			}
		}

		[Fact]
		public void ExpiredTrialRestoresBackedUpLicenceOfSameEmailAndRefreshesLibrary()
		{
			var folder = TestData.NewDataFolder();
			var backedUp = new AALicense { Id = Guid.NewGuid(), IsValid = true, IsEnterprise = true, Email = "b@x" };
			// The trial expired a day ago and carries the enterprise licence as its backup, which
			// at first has a different email.
			var trial = new AALicense { Id = Guid.NewGuid(), CustomerId = Guid.NewGuid(), Email = "a@x", IsValid = true, IsTrial = true, Expires = DateTime.Now.AddDays(-1), BackedUp = backedUp };
			using (TestData.Enterprise())
			{
				WithServer(() =>
				{
					// Written after start into the data folder's Subscription folder; the final
					// assertion expects its package to reach LibraryPackages.
					File.WriteAllText(Directory.CreateDirectory(Path.Combine(folder, "Subscription")).FullName + "/PackageLibrary.xml", "<PackageLibrary><Package Id='5' Name='Seven' /></PackageLibrary>");
					ProductLicense.Current.LoadLicenseInMemory(trial);
					Pass<DatabaseCleanupThread>();
					// The emails differ, so the backup is not restored and the mode stays Backup.
					Assert.Equal(AALicenseMode.Backup, ProductLicense.Current.Mode);

					backedUp.Email = trial.Email;
					Pass<DatabaseCleanupThread>();
					Assert.Equal(AALicenseMode.Enterprise, ProductLicense.Current.Mode);
				});
			}
			Assert.Equal("Seven", DeployDb.Value<string>("select Name from LibraryPackages where LibraryPackageId = 5"));
		}
	}
}
