/*
 * Tests DeploymentRunner, sometimes directly and sometimes through a full Server. Rows seeded with
 * SQL stand in for queued deployments: Queue adds a deployment with status 1 and one computer row
 * per name. Runners opens each stored deployment with its definition. Run repeats the pass a
 * runner thread makes: reconcile the shared running count, update each runner's status, then start
 * computers. It keeps going until every runner is finished and always disposes the runners
 * afterwards. The checks compare joined rows of statuses, step numbers and errors, so a change in
 * what gets saved shows up as a string mismatch.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using QuabeNix;
using QuabeNix.Runner;
using QuabeNix.ZALVOTODeploy;
using QuabeNix.ZALVOTODeploy.Deployments;
using QuabeNix.ZALVOTODeploy.Integration;
using QuabeNix.ZALVOTODeploy.Packages;
using Xunit;

namespace ZALVOTODeploy.Tests
{
	public class DeploymentRunnerTests
	{
		// Package 1: install, command and nested package 2 (one install step).
		const string Packages = @"insert into PackageDefinitions (PackageDefinitionId) values (1), (2);
			insert into Packages (PackageId, Name, PackageDefinitionId) values (1, 'Main', 1), (2, 'Inner', 2);
			insert into PackageSteps (PackageStepId, PackageDefinitionId, Type, Title, TargetPackageDefinitionId) values
			(1, 1, 'Install', 'Install', null), (2, 1, 'Command', 'Command', null), (3, 1, 'NestedPackage', 'Nested', 2), (4, 2, 'Install', 'Inner', null)";

		/// <summary>
		/// Gives one row per computer, pairing the computer's status with its deployment's status,
		/// for example "5,4".
		/// </summary>
		const string Statuses = "select c.Status, d.Status from DeploymentComputers c join Deployments d using (DeploymentId)";

		static void Queue(int id, int packageId, params string[] computers)
		{
			DeployDb.Execute("insert into Deployments (DeploymentId, PackageId, Status) values (@0, @1, 1)", id, packageId);
			computers.ForEach(name => DeployDb.Execute("insert into DeploymentComputers (DeploymentId, Name) values (@0, @1)", id, name));
		}

		static DeploymentRunner[] Runners(params int[] ids) => ids.Select(id =>
		{
			var deployment = DeploymentDataManager.Current.Open(new DeploymentId(id));
			return new DeploymentRunner(deployment, deployment.PackageId, PackageDefinition.Open(deployment.PackageDefinitionId));
		}).ToArray();

		// DeploymentRunnerThread's pass over its runners.
		static void Run(DeploymentRunner[] runners)
		{
			try
			{
				TestData.WaitFor(() =>
				{
					DeploymentRunner.ReconcileGlobalRunningState(runners);
					runners.ForEach(runner => { runner.UpdateStatus(); runner.StartComputers(runners, false); });
					return runners.All(runner => runner.IsFinished);
				}, "deployments");
			}
			finally
			{
				runners.ForEach(runner => runner.Dispose());
			}
		}

		/// <summary>
		/// Reads the private static field by its name. Renaming that field makes GetField return
		/// null and the test throw.
		/// </summary>
		static int RunningTotal => (int) typeof(DeploymentRunner).GetField("_allRunningComputersTotal", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

		/// <summary>
		/// A condition that always fails, used to show that a container's condition is passed over
		/// when the run starts at a step inside it.
		/// </summary>
		sealed class Fails : ICondition
		{
			public bool IsEnabled => true;
			public bool RequiresTarget => false;
			public ITestResult Test(ITargetInfo target) => TestResult.Failed("Fails", "Not for this computer");
		}

		/// <summary>
		/// Joins columns with "," and rows with ";". Nulls become empty, which is why rows such as
		/// "7,," appear.
		/// </summary>
		static string Rows(string sql) => string.Join(";", DeployDb.Rows(sql).Select(row => string.Join(",", row.ItemArray)));

		[Fact]
		public void FreeModeRunSavesEveryStatusAndGonePackageAborts()
		{
			TestData.NewDataFolder();
			DeployDb.Execute(Packages + "; insert into Credentials (UserName, IsDefault) values ('deployer', 1)");
			// no-such-host.invalid cannot be resolved, so that computer fails with a resolution
			// error while the other two run.
			Queue(1, 1, "localhost", Dns.GetHostName(), "no-such-host.invalid");
			// Deployment 2 refers to package 9, which has no row. Deployment 3 uses package 3,
			// whose definition 9 has no row, but the deployment keeps its own definition id 1.
			Queue(2, 9, "localhost");
			Queue(3, 3, "localhost");
			DeployDb.Execute("insert into Packages (PackageId, Name, PackageDefinitionId) values (3, 'X', 9); update Deployments set PackageDefinitionId = 1 where DeploymentId = 3");
			var server = new Server();
			server.Start();
			try
			{
				// The server's own threads do the work; this waits until all three deployments
				// have gone past status 3.
				TestData.WaitFor(() => DeployDb.Value<int>("select count(*) from Deployments where Status > 3") == 3, "deployments");
			}
			finally
			{
				server.Stop();
			}
			Assert.Equal("5,1;6,2;6,3", Rows("select Status, DeploymentId from Deployments where Ended is not null"));
			// The default credential deployer is recorded for every computer that was tried,
			// including the unresolved one. Computers of the two deployments that never started
			// end 7 with no host and no user.
			Assert.Equal($"5,localhost,deployer;5,{Dns.GetHostName()},deployer;6,no-such-host.invalid,deployer;7,,;7,,",
				Rows("select Status, HostName, DeploymentUser from DeploymentComputers where Ended is not null"));
			Assert.Contains("not be resolved", DeployDb.Value<string>("select Error from DeploymentComputers where Error is not null"));
			// Only install steps run for the two reachable computers are saved here, each with
			// return code 0.
			Assert.Equal("1,1,Install,True,0;2,1,Install,True,0", Rows("select DeploymentComputerId, Number, Title, StepRan, ReturnCode from DeploymentComputerSteps"));
		}

		[Fact]
		public void EnterpriseRunsFromTheStartStepAndTestsCollectionConditions()
		{
			var folder = TestData.NewDataFolder();
			Directory.CreateDirectory(Path.Combine(folder, "ZALVOTO Inventory"));
			// Puts localhost, and only localhost, in inventory collection 5.
			File.WriteAllText(Path.Combine(folder, "ZALVOTO Inventory", "Inventory.json"), @"{""Collections"":{""5"":[""localhost""]}}");
			ZALVOTOInventoryInstallation.Initialize();
			// Package 3 (not for members of collection 5): a nested step whose definition is gone, then a command.
			DeployDb.Execute(Packages + @"; insert into PackageConditions (PackageDefinitionId, ConditionMode, InventoryCollectionId) values (2, 1, 5), (3, 2, 5);
				insert into PackageDefinitions (PackageDefinitionId) values (3); insert into Packages (PackageId, Name, PackageDefinitionId) values (3, 'Gone', 3);
				insert into PackageSteps (PackageStepId, PackageDefinitionId, Type, Title, TargetPackageDefinitionId) values (5, 3, 'NestedPackage', 'Gone', 9), (6, 3, 'Command', 'After', null)");
			Queue(1, 1, "localhost");
			Queue(2, 2, "localhost", "127.0.0.2");
			Queue(3, 3, "127.0.0.1", "localhost");
			// Computer 1 starts at step 2, so its install is saved unrun with the note Skipped.
			// Its nested step's inner install is numbered 3.1.
			DeployDb.Execute("update DeploymentComputers set StartStepId = 2 where DeploymentId = 1");
			using (TestData.Enterprise())
			{
				Run(Runners(1, 2, 3));
			}
			// Computer ids follow the insert order: 1 for deployment 1, 2 and 3 for deployment 2,
			// 4 and 5 for deployment 3. Computer 4 runs both Gone and After, even though Gone's
			// definition does not exist.
			Assert.Equal("1,1,Install,False,Skipped;1,2,Command,True,;1,3,Nested,True,;1,3.1,Inner,True,;2,1,Inner,True,;4,1,Gone,True,;4,2,After,True,",
				Rows("select DeploymentComputerId, Number, Title, StepRan, Note from DeploymentComputerSteps order by 1, 2"));
			// Deployment 1, whose only computer ended 5, ends 4. Deployments 2 and 3 each have one
			// computer at 6 and end 5.
			Assert.Equal("5,4;5,5;6,5;5,5;6,5", Rows(Statuses));
			Assert.Contains("127.0.0.2 is not member of the Inventory collection", DeployDb.Value<string>("select Error from DeploymentComputers where DeploymentComputerId = 3"));
			Assert.Contains("localhost is member of the Inventory collection", DeployDb.Value<string>("select Error from DeploymentComputers where DeploymentComputerId = 5"));
		}

		[Fact]
		public void StartsNoMoreComputersThanTheDeploymentAndServerAllow()
		{
			TestData.NewDataFolder();
			DeployDb.Execute(Packages);
			// Each deployment may start at most 2 computers and the server at most 3 in all.
			PerformanceSettings.Current.MaxDeploymentThreads = 2;
			PerformanceSettings.Current.MaxServerThreads = 3;
			Queue(1, 1, "127.0.0.1", "127.0.0.2", "127.0.0.3");
			Queue(2, 1, "127.0.0.4", "127.0.0.5", "127.0.0.6");
			var runners = Runners(1, 2);
			DeploymentRunner.ReconcileGlobalRunningState(runners);
			runners.ForEach(runner => runner.StartComputers(runners, false));
			TestData.WaitFor(() =>
			{
				runners.ForEach(runner => runner.UpdateStatus());
				return DeployDb.Value<int>("select count(*) from DeploymentComputers where Status = 5") == 3;
			}, "started computers");
			// Deployment 1 takes its own cap of 2, leaving the server room for 1 more, which
			// deployment 2 gets. That gives 2 and 1 started, with 1 and 2 still waiting.
			Assert.Equal("1,1,1;1,5,2;2,1,2;2,5,1", Rows("select DeploymentId, Status, count(*) from DeploymentComputers group by DeploymentId, Status"));
			Run(runners);
			// Once computers finish and free their places, later passes start the rest, so all six
			// end at 5.
			Assert.Equal(6, DeployDb.Value<int>("select count(*) from DeploymentComputers where Status = 5"));
		}

		[Fact]
		public void AbortingDeploymentAbortsItsWaitingComputersAndEndsAborted()
		{
			TestData.NewDataFolder();
			DeployDb.Execute(Packages);
			// With one computer per deployment, each deployment starts exactly one, which makes
			// the OsStats count reach 2.
			PerformanceSettings.Current.MaxDeploymentThreads = 1;
			Queue(1, 1, "127.0.0.1", "127.0.0.2");
			Queue(2, 1, "127.0.0.3");
			var runners = Runners(1, 2);
			DeploymentRunner.ReconcileGlobalRunningState(runners);
			runners.ForEach(runner => runner.StartComputers(runners, false));
			TestData.WaitFor(() => DeployDb.Value<int>("select sum(Count) from OsStats") == 2, "started computers");
			// Deployment 1 is given status 3 in the table, and its runner is made to read that
			// before the runner state is reconciled again.
			DeployDb.Execute("update Deployments set Status = 3 where DeploymentId = 1");
			runners[0].UpdateStatus();
			// Deployment 2's computer is not yet seen finished, so it is still counted.
			Assert.Equal(1, RunningTotal);
			Run(runners);
			// Deployment 1's started computer still ends 5 and its waiting one ends 7, while the
			// deployment ends 6. Deployment 2 completes normally.
			Assert.Equal("5,4;5,6;7,6", Rows(Statuses + " order by 1, 2"));
		}

		[Fact]
		public void ComputerWhoseRunCannotBeSetUpEndsFailed()
		{
			TestData.NewDataFolder();
			// The maximum step output size is set to a value that is not a number, so the
			// computer's run cannot be set up.
			DeployDb.Execute(Packages + "; insert into Settings (Name, Value) values ('DeploymentSettings.MaxStepOutputSize', 'big')");
			Queue(1, 1, "localhost");
			Run(Runners(1));
			Assert.Equal("6,5", Rows(Statuses));
		}

		[Fact]
		public void StartStepInsideAContainerRunsThoughTheContainerHasACondition()
		{
			TestData.NewDataFolder();
			DeployDb.Execute(Packages);
			var steps = new[] { new NestedPackageStep { Title = "Nested", TargetPackageDefinitionId = new PackageDefinitionId(2), Conditions = { new Fails() } } };
			var config = new RunnerConfig("localhost", "test", TimeSpan.FromMinutes(1), Dns.GetHostEntry("localhost"));
			// Converting with start step 4 begins the run at the inner install inside package 2,
			// which is wrapped in a nested step whose condition always fails.
			config.Steps.AddRange(Program.Info.Resolve<IPackageStepService>().Convert(steps, new PackageStepId(4)));
			var runner = config.CreateRunner();
			runner.Process();
			// Both the container and its inner install are marked as run, so the container's
			// failing condition was not applied.
			Assert.Equal(new[] { true, true }, runner.GetStatus().Steps.Select(s => s.StepRan));
		}

		[Fact]
		public void StatusWithUnchangedStepsIsNotChanged()
		{
			TestData.NewDataFolder();
			var config = new RunnerConfig("localhost", "test", TimeSpan.FromMinutes(1), Dns.GetHostEntry("localhost"));
			config.Steps.Add(new InstallRunnerStep(new InstallStep()));
			var runner = config.CreateRunner();
			runner.Process();
			// Builds a status from a queued status and the runner's status, then builds it again
			// from that result and the same runner status. The two must compare equal, because no
			// step changed between them.
			var status = new ComputerRunnerStatus(new ComputerRunnerStatus(null, null, DeploymentComputerStatus.Queued), runner.GetStatus());
			Assert.Equal(status, new ComputerRunnerStatus(status, runner.GetStatus()));
		}
	}
}
