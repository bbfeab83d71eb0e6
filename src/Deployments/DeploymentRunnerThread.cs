/*
 * Drives all active deployments from one service thread, whose base is given a quarter-second
 * period. New deployment ids reach it through a concurrent queue, fed by the data manager's
 * Inserted event, by the queued ids read at construction, and by its own retries and
 * reconciliation. Only Execute turns those ids into DeploymentRunner objects in its list. Each
 * cycle updates runners and removes finished ones, adds new runners, starts computers for
 * prioritized runners before all others, and re-enqueues untracked database deployments at most
 * every five minutes. A heartbeat written after each unit of work lets another thread see whether
 * the cycle is still moving.
 */
using QuabeNix.Diagnostics;
using QuabeNix.ZALVOTODeploy.PerformanceCounters;
using QuabeNix.Service;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace QuabeNix.ZALVOTODeploy.Deployments
{
	internal class DeploymentRunnerThread : ServiceThread
	{
		private readonly INotificationService _notificationService;
		private readonly IDeploymentDataManager _deploymentDataManager;

		private readonly List<DeploymentRunner> Deployments = new List<DeploymentRunner>();
		private readonly ConcurrentQueue<DeploymentId> NewDeploymentQueue = new ConcurrentQueue<DeploymentId>();

		/// <summary>
		/// Kept as ticks in a long so Interlocked can read and write it atomically across the
		/// thread that runs cycles and the one reading LastHeartbeatUtc.
		/// </summary>
		private long _heartbeatTicks = DateTime.UtcNow.Ticks;
		public DateTime LastHeartbeatUtc {
			get {
				return new DateTime(Interlocked.Read(ref _heartbeatTicks), DateTimeKind.Utc);
			}
		}

		public DeploymentRunnerThread(
			INotificationService notificationService,
			IDeploymentDataManager deploymentDataManager)
			: base(TimeSpan.FromSeconds(0.25))
		{
			_notificationService = notificationService;
			_deploymentDataManager = deploymentDataManager;
			// Subscribing before reading the queued ids means a deployment inserted in between is
			// not missed, though it may then be enqueued twice.
			_deploymentDataManager.Inserted.Published += DeploymentInserted;
			_deploymentDataManager.GetIdsByStatus(DeploymentStatus.Queued).ForEach(DeploymentInserted);
		}

		private void DeploymentInserted(DeploymentId deploymentId)
		{
			NewDeploymentQueue.Enqueue(deploymentId);
		}

		protected override void Execute()
		{
			DeploymentRunner.ReconcileGlobalRunningState(Deployments);
			Heartbeat();

			for (var i = 0; i < Deployments.Count; i++)
			{
				var deployment = Deployments[i];
				try {
					deployment.UpdateStatus();
					if (deployment.IsFinished)
					{
						_notificationService.Send(deployment.Deployment);
						// RemoveAt is followed by i-- so the element that shifts into this index
						// is not skipped; an exception from one runner is logged and the loop
						// moves on.
						Deployments.RemoveAt(i);
						deployment.Dispose();
						i--;
					}
				} catch (Exception exception) {
					Log.Current.Error(exception);
				}
				Heartbeat();
			}

			// Only the items present now are dequeued, so ids re-enqueued during this pass after a
			// failed open wait for the next cycle instead of retrying at once.
			var count = NewDeploymentQueue.Count;
			for (var i = 0; i < count && NewDeploymentQueue.TryDequeue(out var deploymentId); i++)
			{
				var newDeployment = CreateDeploymentRunner(deploymentId);
				if (newDeployment != null)
				{
					Deployments.Add(newDeployment);
				}
				Heartbeat();
			}

			// Prioritized runners call StartComputers with true first, so they start computers
			// ahead of the general pass, which includes them again with false.
			var prioritized = Deployments.Where(item => item.AnyPrioritized);
			foreach (var deployment in prioritized)
			{
				try {
					deployment.StartComputers(Deployments, true);
				} catch (Exception exception) {
					Log.Current.Error(exception);
				}
				Heartbeat();
			}

			foreach (var deployment in Deployments)
			{
				try {
					deployment.StartComputers(Deployments, false);
				} catch (Exception exception) {
					Log.Current.Error(exception);
				}
				Heartbeat();
			}

			ReconcileQueuedDeployments();
			Heartbeat();
		}

		private void Heartbeat()
		{
			Interlocked.Exchange(ref _heartbeatTicks, DateTime.UtcNow.Ticks);
		}

		private static readonly TimeSpan QueueReconciliationInterval = TimeSpan.FromMinutes(5);
		private DateTime _lastQueueReconciliation = DateTime.MinValue;
		private readonly Dictionary<DeploymentId, int> _openFailures = new Dictionary<DeploymentId, int>();

		private void ReconcileQueuedDeployments()
		{
			// _lastQueueReconciliation starts at MinValue, so the first cycle reconciles at once
			// and later cycles do so at most every five minutes.
			if (DateTime.UtcNow - _lastQueueReconciliation < QueueReconciliationInterval)
			{
				return;
			}

			_lastQueueReconciliation = DateTime.UtcNow;
			try {
				var activeIds = new HashSet<DeploymentId>(Deployments.Select(d => d.Deployment.Id).Concat(NewDeploymentQueue));
				var orphaned = _deploymentDataManager.GetIdsByStatus(DeploymentStatus.Queued)
					.Concat(_deploymentDataManager.GetIdsByStatus(DeploymentStatus.Running))
					.Where(id => !activeIds.Contains(id));
				foreach (var id in orphaned)
				{
					Log.Current.Warning(new InvalidOperationException($"Deployment {id} is active in the database but not tracked by the service runner - re-enqueueing"));
					NewDeploymentQueue.Enqueue(id);
				}
			} catch (Exception exception) {
				Log.Current.Error(exception);
			}
		}

		private DeploymentRunner CreateDeploymentRunner(DeploymentId id)
		{
			Deployment deployment;
			// Each call tries Open up to three times. Failures are also counted per id across
			// cycles, so the id is re-enqueued after its first and second failing cycle and
			// aborted on the third.
			var openAttempts = 3;
			do {
				openAttempts--;
				deployment = _deploymentDataManager.Open(id);
			} while (deployment == null && openAttempts > 0);
			if (deployment == null)
			{
				_openFailures.TryGetValue(id, out var failCount);
				failCount++;
				if (failCount < 3)
				{
					_openFailures[id] = failCount;
					NewDeploymentQueue.Enqueue(id);
				}
				else
				{
					_openFailures.Remove(id);
					Log.Current.Warning(new InvalidOperationException($"Deployment {id} could not be opened after repeated attempts - aborting"));
					_deploymentDataManager.Abort(id);
				}
				return null;
			}
			_openFailures.Remove(id);

			var package = Packages.Package.Open(deployment.PackageId);
			if (package == null)
			{
				_deploymentDataManager.Abort(deployment.Id);
				return null;
			}

			var definition = Packages.PackageDefinition.Open(deployment.PackageDefinitionId);
			if (definition == null)
			{
				_deploymentDataManager.Abort(deployment.Id);
				return null;
			}

			definition.HasBeenModified = package.Definition.HasBeenModified;
			if (!_deploymentDataManager.SetDeploymentAsRunning(id))
			{
				// It's possible that some other thread has finished the deployment and set it to failed/aborted already.
				if (_deploymentDataManager.GetStatus(id) != DeploymentStatus.Running)
				{
					// The deployment was no longer queued i.e. it is probably aborted.
					return null;
				}
			}
			return new DeploymentRunner(deployment, package.Id, definition);
		}

		protected override void Stopping()
		{
			// The counter is zeroed and notifications are shut down before each runner is aborted
			// and then disposed.
			DeploymentCounters.NumberOfRunningDeployments.RawValue = 0;
			_notificationService.ShutdownService();

			var list = Deployments.ToList();
			list.ForEach(item => {
				item.Abort(false);
				item.Dispose();
			});
			list.Clear();
		}
	}
}
