/*
 * Runs a two-step package through the agent path and checks the status messages that come back.
 * Run subscribes to DeployResponseFromAgent.Response and keeps only the replies that decrypt and
 * deserialize to a StatusMessage. It then starts the runner on a task. WaitForFile holds the agent
 * inside the first step, which gives the test time to check the pending request file, publish an
 * unrelated notice and, if asked, cancel. Only after that does it release the step by writing the
 * go file. The finally block undoes every global change (the subscription, the agent processes and
 * AgentHost.ExecutablePath) so later tests start clean.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuabeNix.Agent;
using QuabeNix.Data;
using QuabeNix.Integration;
using QuabeNix.Runner;
using QuabeNix.Serialization;
using QuabeNix.ZALVOTODeploy.Deployments;
using QuabeNix.ZALVOTODeploy.Deployments.Agent;
using QuabeNix.ZALVOTODeploy.Integration;
using QuabeNix.ZALVOTODeploy.Packages;
using Xunit;

namespace ZALVOTODeploy.Tests
{
	public class AgentDeployServiceTests
	{
		// Holds the agent in the first step until the test drops the file, as a long install would.
		public sealed class WaitForFile : ICondition
		{
			[Streamable] public string Path { get; set; }
			public bool IsEnabled => true;
			public bool RequiresTarget => false;
			public ITestResult Test(ITargetInfo target)
			{
				// SpinUntil has no timeout here, so a run whose go file is never written stays
				// blocked in this step.
				SpinWait.SpinUntil(() => File.Exists(Path));
				return TestResult.Passed();
			}
		}

		[Fact]
		public void AgentRunsBothStepsAndReportsRisingStatusesUntilFinished()
		{
			var (statuses, serverStatus) = Run(false);
			// Serials must run 1, 2, 3, … with no gap or repeat, so four messages must carry 1 to
			// 4 in arrival order. The first one arrives while the install is still held, so it
			// cannot be finished.
			Assert.Equal(Enumerable.Range(1, statuses.Count), statuses.Select(s => s.Serial));
			Assert.False(statuses[0].Status.IsFinished);
			Assert.Equal(RunnerStage.Successful, statuses.Last().Status.Stage);
			Assert.Equal(RunnerStage.Successful, serverStatus.Stage);
			// Both the held install step and the command step must be marked as run in the
			// runner's own final status.
			Assert.Equal(2, serverStatus.Steps.Count(s => s.StepRan));
		}

		[Fact]
		public void AbortWhileRunningEndsTheRunAborted()
		{
			var (statuses, serverStatus) = Run(true);
			// The runner's own status is still unfinished, while the agent's last message already
			// reports the run aborted.
			Assert.False(serverStatus.IsFinished);
			Assert.Equal(RunnerStage.Aborted, statuses.Last().Status.Stage);
			// Cancel is called before the go file is written, so only the held install step ever
			// ran.
			Assert.Equal(1, statuses.Last().Status.Steps.Count(s => s.StepRan));
		}

		/// <summary>
		/// Returns the messages in arrival order, together with the runner's status taken before
		/// the finally block disposes it.
		/// </summary>
		static (List<StatusMessage>, IRunnerStatus) Run(bool abort)
		{
			var folder = TestData.NewDataFolder();
			// This is where the agent keeps its pending request for localhost under the test's
			// data folder. It must exist while a run is active and be gone once the run ends.
			var pending = Path.Combine(folder, "ZALVOTO Inventory Agent", "localhost", "DeployWithAgentRequest.db");
			var go = Path.Combine(folder, "go");
			var definition = new PackageDefinition
			{
				Steps =
				{
					new InstallStep { Title = "Install", FilePath = "setup.msi", Conditions = { new WaitForFile { Path = go } } },
					new PackageStep { Title = "Command", CommandText = "echo done" }
				}
			};
			// The Published handler can run on other threads while the test reads the queue, so
			// the queue must be a concurrent collection.
			var statuses = new ConcurrentQueue<StatusMessage>();
			Action<Transfer> record = reply =>
			{
				// Map replies, such as the Started notice below, are skipped, and so are payloads
				// that are not a StatusMessage.
				if (!reply.IsMap && new Streamer().Deserialize<object>(IntegrationServer.Current.DecryptFromSibling(reply.BinaryValue)) is StatusMessage status)
				{
					statuses.Enqueue(status);
				}
			};
			// The handler is subscribed before the runner starts so that the first status cannot
			// be missed.
			DeployResponseFromAgent.Response.Published += record;
			// The agent's domain loads the test's step condition from beside the exe, not from a shadow copy.
			AgentHost.ExecutablePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZALVOTODeploy.exe");
			// The aborted run has no package, which the runner allows.
			var runner = new RunningDeploymentOnBackgroundService(new DeploymentId(1), new RunnerConfig("localhost", "Agent", TimeSpan.FromMinutes(5)),
				abort ? null : new Package { Name = "P", Path = "P", Definition = definition }, definition, null, AgentStatus.ReadyForInternalDeployments);
			try
			{
				// Process blocks until the agent finishes, so it runs on the thread pool while the
				// test drives the run from here.
				var process = Task.Run(() => runner.Process());
				// A running status follows the first save of the pending file.
				TestData.WaitFor(() => abort ? File.Exists(pending) : !statuses.IsEmpty, "the running agent", 60);
				Assert.True(File.Exists(pending));
				// Another deployment's external start notice is ignored.
				var notice = new TransferMap("Started");
				notice.Add("Id", Guid.NewGuid().ToString());
				notice.Add("Started", DateTime.Now.ToString());
				DeployResponseFromAgent.Response.Publish(notice);
				if (abort)
				{
					runner.Cancel();
				}
				File.WriteAllText(go, "");
				// Writing the go file releases the held step, and the runner must then return
				// within 30 seconds.
				Assert.True(process.Wait(TimeSpan.FromSeconds(30)));
				// Waits until a finished status has arrived and the pending file has been removed.
				TestData.WaitFor(() => statuses.Any(s => s.Status.IsFinished) && !File.Exists(pending), "the end of the run");
				// A request for a deployment the agent does not run is only logged.
				AgentDeployService.SendDeployWithAgent(new IntegrationRequest(Guid.NewGuid(), "localhost", "NotifyScanFinished", new TransferMap("NotifyScanFinished")));
				// The agent logs to deploylog.db, which sits beside the pending request file.
				Assert.Contains("No deployments found", File.ReadAllText(Path.Combine(Path.GetDirectoryName(pending), "deploylog.db")));
				return (statuses.ToList(), ((IRunner) runner).GetStatus());
			}
			finally
			{
				// Unsubscribing stops later tests from adding to this run's queue.
				DeployResponseFromAgent.Response.Published -= record;
				runner.Dispose();
				AgentHost.StopAll();
				AgentHost.ExecutablePath = null;
			}
		}
	}
}
