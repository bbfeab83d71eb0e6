/*
 * Tests the file exchange with the inventory sibling under the data folder's ZALVOTO Inventory
 * folder. Inventory.json sets the mode and the known computers. A request dropped as name.json in
 * ToDeploy is answered with name.reply.json. Outgoing requests are written as lines to
 * Requests.log, where the command name stands between tabs. Start seeds a one-command package and
 * returns the log path. The tests then run a Server and check the replies, the computer statuses
 * and which requests were logged.
 */
using System;
using System.IO;
using System.Linq;
using QuabeNix.Service;
using QuabeNix.ZALVOTODeploy;
using QuabeNix.ZALVOTODeploy.Deployments;
using Xunit;

namespace ZALVOTODeploy.Tests
{
	public class InventoryIntegrationTests
	{
		static readonly string Me = Environment.MachineName;

		// A package with one command step; its definition scans with profile 7 when asked.
		static string Start(string folder, string inventory, bool scan = false)
		{
			// The scan flag goes into the definition; profile 7 is the package's default when a
			// deployment does not set its own.
			DeployDb.Execute("insert into PackageDefinitions (PackageDefinitionId, Timeout, ScanAfterDeployment, InventoryScanProfileId) values (1, 10, @0, 7)", scan);
			DeployDb.Execute("insert into PackageSteps (PackageDefinitionId, Type, Title, CommandText) values (1, 'Command', 'Run', 'run.cmd')");
			DeployDb.Execute("insert into Packages (PackageId, Name, Path, PackageDefinitionId) values (1, 'Echo', 'Echo', 1)");
			Directory.CreateDirectory(Path.Combine(folder, "ZALVOTO Inventory", "ToDeploy"));
			File.WriteAllText(Path.Combine(folder, "ZALVOTO Inventory", "Inventory.json"), inventory);
			return Path.Combine(folder, "ZALVOTO Inventory", "Requests.log");
		}

		/// <summary>
		/// Matching the tab on both sides keeps one command name from matching another that only
		/// contains it.
		/// </summary>
		static string[] Requests(string log, string command) => File.ReadAllLines(log).Where(line => line.Contains("\t" + command + "\t")).ToArray();

		/// <summary>
		/// Single throws unless exactly one thread of that type is registered, so this only works
		/// while exactly one Server is running.
		/// </summary>
		static void RunPass<T>() where T : ServiceThread => TestData.RunPass(ServiceThread.AllThreads.OfType<T>().Single());

		static string Ask(string folder, string command, string json)
		{
			var file = Path.Combine(folder, "ZALVOTO Inventory", "ToDeploy", command);
			File.WriteAllText(file + ".json", json);
			// Waits for the reply file to appear, up to WaitFor's default limit.
			TestData.WaitFor(() => File.Exists(file + ".reply.json"), command);
			return File.ReadAllText(file + ".reply.json");
		}

		/// <summary>
		/// Counts computers at status 5 or above. The seconds are passed on to WaitFor, 30 by
		/// default.
		/// </summary>
		static void WaitFinished(int count, int seconds = 30) =>
			TestData.WaitFor(() => DeployDb.Value<int>("select count(*) from DeploymentComputers where Status >= 5") == count, "the computers to finish", seconds);

		[Fact]
		public void DeployFromTheDropFolderRunsIsListedForItsComputerAndRefreshesTheSibling()
		{
			var folder = TestData.NewDataFolder();
			var log = Start(folder, "{}");
			var server = new Server();
			server.Start();
			try
			{
				// The reply carries the new deployment id as a string; the two computers are
				// localhost and this machine's own name.
				Assert.Equal("{\"DeploymentId\":\"1\"}", Ask(folder, "Deploy", $"{{\"PackageId\":\"1\",\"Computers\":[\"localhost\",\"{Me}\"]}}"));
				WaitFinished(2);
				Assert.Equal("[{\"DeploymentId\":\"1\",\"PackageName\":\"Echo\",\"Status\":\"Successful\",\"ComputerStatus\":\"Successful\"}]",
					Ask(folder, "GetComputerDeployments", $"{{\"Computer\":\"{Me}\"}}"));
				RunPass<NotifyRefreshDeploymentsThread>();
				// Every computer of the deployment must be named in the refresh notices, whether
				// it was given as localhost or by machine name.
				var notices = string.Join("", Requests(log, "NotifyRefreshComputers"));
				Assert.Contains("\"localhost\"", notices);
				Assert.Contains($"\"{Me}\"", notices);
				// A licence change into enterprise asks the sibling to refresh everything.
				using (TestData.Enterprise())
				{
					RunPass<NotifyRefreshDeploymentsThread>();
				}
				Assert.Single(Requests(log, "NotifyRefreshAll"));
			}
			finally
			{
				server.Stop();
			}
		}

		[Fact]
		public void ScanAfterDeploymentSendsOneRequestPerProfileForTheComputersThatScan()
		{
			var folder = TestData.NewDataFolder();
			var log = Start(folder, "{\"Mode\":\"Enterprise\"}", true);
			// 1 takes the package's profile 7, 2 its own profile 8, 3 turns the scan off.
			DeployDb.Execute("insert into Deployments (DeploymentId, PackageId, ScanAfterDeployment, InventoryScanProfileId) values (1, 1, null, null), (2, 1, 1, 8), (3, 1, 0, null)");
			// There are four computers in all. Deployment 3 turns the scan off, so its computer
			// must not be scanned.
			DeployDb.Execute("insert into DeploymentComputers (DeploymentId, Name) values (1, 'localhost'), (1, @0), (2, 'localhost'), (3, @0)", Me);
			var server = new Server();
			using (TestData.Enterprise())
			{
				server.Start();
				try
				{
					WaitFinished(4);
					RunPass<ScanAfterDeploymentThread>();
				}
				finally
				{
					server.Stop();
				}
			}
			var scans = Requests(log, "ScanComputers");
			// Exactly two ScanComputers requests must be logged: one for profile 7 naming both
			// computers of deployment 1, and one ending with profile 8 and deployment 2's
			// localhost.
			Assert.Equal(2, scans.Length);
			Assert.Single(scans, line => line.Contains("\"Profile\":\"7\"") && line.Contains("\"localhost\"") && line.Contains($"\"{Me}\""));
			Assert.Single(scans, line => line.EndsWith("{\"Profile\":\"8\",\"Computers\":[\"localhost\"]}"));
		}

		[Fact]
		public void WakeOnLanToAComputerThatNeverAnswersFailsAfterTheWait()
		{
			var folder = TestData.NewDataFolder();
			// pc-off is a computer known only to the inventory, and it never answers.
			var log = Start(folder, "{\"Mode\":\"Enterprise\",\"Computers\":[{\"HostName\":\"pc-off\"}]}");
			// Status 1 tries wake-on-LAN without pinging; status 2 pings without trying
			// wake-on-LAN.
			DeployDb.Execute("insert into OfflineStatus (OfflineStatusId, UsePing, TryWol) values (1, 0, 1), (2, 1, 0)");
			DeployDb.Execute("insert into Deployments (DeploymentId, PackageId, OfflineStatusId) values (1, 1, 1), (2, 1, 2)");
			DeployDb.Execute("insert into DeploymentComputers (DeploymentId, Name) values (1, 'pc-off'), (2, 'pc-off')");
			// A one-second wait after the wake request keeps the failing case short.
			DeploymentSettings.Current.WaitForWakeOnline = TimeSpan.FromSeconds(1);
			var server = new Server();
			using (TestData.Enterprise())
			{
				server.Start();
				try
				{
					WaitFinished(2);
				}
				finally
				{
					server.Stop();
				}
			}
			Assert.Contains("WakeOnLanException", DeployDb.Value<string>("select Error from DeploymentComputers where DeploymentId = 1 and Status = 6"));
			// Without wake-on-LAN a failed ping fails the computer at once.
			Assert.Contains("PingBeforeException", DeployDb.Value<string>("select Error from DeploymentComputers where DeploymentId = 2 and Status = 6"));
			// Exactly one WakeComputer request must be logged, from deployment 1, the only one
			// that tries wake-on-LAN.
			Assert.Single(Requests(log, "WakeComputer"), line => line.EndsWith("{\"Computer\":\"pc-off\"}"));
		}
	}
}
