/*
 * Tests the thread that starts heartbeat-triggered schedules when their target computers come
 * online, reading online times from the sibling inventory's JSON. Prepare sets up two heartbeat
 * schedules, one of which cannot save its deployment. The first test runs passes by hand. The
 * second starts a server in QA mode and triggers a heartbeat through a command file.
 */
using System;
using System.IO;
using System.Linq;
using QuabeNix.QA;
using QuabeNix.ZALVOTODeploy;
using QuabeNix.ZALVOTODeploy.QA.Heartbeat;
using Xunit;

namespace ZALVOTODeploy.Tests
{
	public class StartHeartbeatScheduledDeploymentsTests
	{
		// The sibling inventory in enterprise mode: PC1 and PC2 came online a minute ago, PC3 never did.
		static string Prepare()
		{
			var folder = TestData.NewDataFolder();
			Directory.CreateDirectory(Path.Combine(folder, "ZALVOTO Inventory"));
			// Sortable local time one minute back, earlier than the first pass.
			var online = DateTime.Now.AddMinutes(-1).ToString("s");
			File.WriteAllText(Path.Combine(folder, "ZALVOTO Inventory", "Inventory.json"), "{\"Mode\":\"Enterprise\",\"Computers\":[{\"HostName\":\"PC1\",\"LastOnline\":\"" +
				online + "\"},{\"HostName\":\"PC2\",\"LastOnline\":\"" + online + "\"},{\"HostName\":\"PC3\"}]}");
			// Heartbeat schedule 1 sends package 1 to PC1 and PC3; schedule 2's package 3 cannot be saved (the database refuses it).
			DeployDb.Execute("insert into PackageDefinitions (PackageDefinitionId) values (1); insert into Packages (PackageId, Name, PackageDefinitionId) values (1, 'P1', 1), (3, 'P3', 1); " +
				"insert into Schedules (ScheduleId, Name) values (1, 'HB'), (2, 'HB2'); insert into ScheduleTriggers (ScheduleId, Type) values (1, 'Heartbeat'), (2, 'Heartbeat'); " +
				"insert into SchedulePackages (ScheduleId, PackageId) values (1, 1), (2, 3); insert into ScheduleTargets (ScheduleId, Name) values (1, 'PC1'), (1, 'PC3'), (2, 'PC2'); " +
				"create trigger Full before insert on Deployments when new.PackageId = 3 begin select raise(abort, 'disk full'); end");
			return folder;
		}

		/// <summary>
		/// Counts the computer rows for schedule 1's package 1 on the given computer.
		/// </summary>
		static int Deployed(string computer) =>
			DeployDb.Value<int>("select count(*) from DeploymentComputers c join Deployments d using (DeploymentId) where d.ScheduleId = 1 and d.PackageId = 1 and c.Name = @0", computer);

		[Fact]
		public void PassDeploysToTheScheduleComputersOnlineSinceTheLastPassOnceAndKeepsAFailingScheduleError()
		{
			Prepare();
			var thread = new StartHeartbeatScheduledDeployments(ScheduleDataManager.Current, DeploymentDataManager.Current);
			using (TestData.Enterprise())
			{
				TestData.RunPass(thread);
				Assert.Equal(1, Deployed("PC1"));
				// PC3 was never online and PC2's schedule failed to save, so PC1's row is the only
				// one.
				Assert.Equal(1, DeployDb.Value<int>("select count(*) from DeploymentComputers"));
				Assert.Contains("disk full", DeployDb.Value<string>("select LastError from Schedules where ScheduleId = 2"));

				TestData.RunPass(thread);
				// PC1 came online before the first pass, so the second pass does not deploy to it
				// again.
				Assert.Equal(1, DeployDb.Value<int>("select count(*) from Deployments"));
			}
		}

		[Fact]
		public void QaHeartbeatCommandDeploysToItsComputerAtOnce()
		{
			var folder = Prepare();
			// QA mode is switched on through the environment and switched off in finally, so later
			// tests run without it.
			Environment.SetEnvironmentVariable("QUABENIX_QA", "1");
			// Program registers the command only when the process starts in QA mode.
			if (!Program.Info.ResolveAll<QAServiceCommand>().Any())
				Program.Info.Register<QAServiceCommand, SetHeartbeatCommand>();
			var server = new Server();
			try
			{
				using (TestData.Enterprise())
				{
					server.Start();
					TestData.WaitFor(() => Deployed("PC1") == 1, "the first pass");
					// The command file names PC3, which the inventory never saw online, so its
					// deployment can only come from the QA heartbeat.
					File.WriteAllText(Path.Combine(folder, "ZALVOTO Deploy", "QA", "SetHeartbeatCommand.json"), "{\"Computer\":\"PC3\"}");
					TestData.WaitFor(() => Deployed("PC3") == 1, "the QA heartbeat", 10);
				}
			}
			finally
			{
				server.Stop();
				Environment.SetEnvironmentVariable("QUABENIX_QA", null);
			}
		}
	}
}
