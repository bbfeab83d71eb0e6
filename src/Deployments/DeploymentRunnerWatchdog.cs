using QuabeNix.Diagnostics;
using QuabeNix.Service;
using System;
using System.Linq;

namespace QuabeNix.ZALVOTODeploy.Deployments
{
	/// <summary>
	/// Detects a deployment runner thread that has stopped making progress while deployments are waiting
	/// to run, and interrupts its current cycle so the next one can start.
	/// </summary>
	internal class DeploymentRunnerWatchdog : ServiceThread
	{
		/// <summary>
		/// Five minutes without a heartbeat counts as stalled; the runner heartbeats many times per
		/// cycle.
		/// </summary>
		private static readonly TimeSpan StallThreshold = TimeSpan.FromMinutes(5);
		private readonly IDeploymentDataManager _deploymentDataManager;

		public DeploymentRunnerWatchdog(IDeploymentDataManager deploymentDataManager)
			: base(TimeSpan.FromMinutes(1))
		{
			_deploymentDataManager = deploymentDataManager;
		}

		protected override void Execute()
		{
			var runner = ResolveThread<DeploymentRunnerThread>();
			if (runner == null)
			{
				return;
			}

			var stalledFor = DateTime.UtcNow - runner.LastHeartbeatUtc;
			if (stalledFor < StallThreshold)
			{
				return;
			}

			// A silent runner with nothing queued or running is idle, not stalled.
			if (!_deploymentDataManager.GetIdsByStatus(DeploymentStatus.Queued).Any()
				&& !_deploymentDataManager.GetIdsByStatus(DeploymentStatus.Running).Any())
			{
				return;
			}

			Log.Current.Warning(new TimeoutException($"Deployment runner has not made progress for {stalledFor.TotalMinutes:F0} minutes while deployments are Queued or Running - interrupting its current cycle so the next one can start"));
			runner.InterruptAndReschedule();
		}
	}
}
