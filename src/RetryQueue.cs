using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using QuabeNix.Containers;
using QuabeNix.Diagnostics;
using QuabeNix.Library;
using QuabeNix.License;
using QuabeNix.Runner;
using QuabeNix.ZALVOTODeploy.Deployments;
using QuabeNix.Service;
using QuabeNix.Threading;

// ReSharper disable LoopCanBeConvertedToQuery

namespace QuabeNix.ZALVOTODeploy
{
	// Used to retry deployments (when the computer was offline)
	internal class RetryQueue : ServiceThread
	{
		/// <summary>
		/// Used as a concurrent set of running retry deployments; the values are always null and
		/// only the keys matter.
		/// </summary>
		private readonly ConcurrentDictionary<RetryQueueComputerDeployment, Object> _deployments = Threads.SafeDictionary<RetryQueueComputerDeployment, Object>();
		/// <summary>
		/// Retry packages waiting for a free thread; it is rebuilt from scratch on every Execute
		/// run, so anything left over is dropped. Finished retry deployments dequeue from their
		/// own threads, so the queue is a concurrent one.
		/// </summary>
		private readonly ConcurrentQueue<RetryQueuePackage> _queue = new ConcurrentQueue<RetryQueuePackage>();
		private DateTime _lastExecute = DateTime.Now;

		public RetryQueue() : base(GetExecuteInterval())
		{
		}

		/// <summary>
		/// Called when any computer deployment ends. Offline failures are queued for retry;
		/// otherwise the pending retries for that host are removed and the oldest remaining package
		/// for the computer is tried at once.
		/// </summary>
		public static void ComputerFinished(ComputerRunner computer)
		{
			try
			{
				// Clears the running flag first so this package can be picked up again by a later
				// Execute pass.
				RetryQueuePackage.UpdateIsRunning(computer.Deployment.PackageId, computer.ResolvedHostName);
				if (RunnerException.IsOfflineException(computer.CurrentStatus.Error))
				{
					RetryQueuePackage.Enqueue(computer.Deployment, computer.ResolvedHostName, computer.Deployment.PackageId);
				}
				else
				{
					var oldItems = RetryQueuePackage.Get(computer.Deployment.PackageId, computer.ResolvedHostName);
					if (oldItems != null)
					{
						foreach (RetryQueuePackage oldItem in oldItems)
							RetryQueuePackageDataManager.Current.Delete(oldItem.Id);
					}

					RetryQueueComputer retryComputer = RetryQueueComputer.Open(computer.ResolvedHostName);
					if (retryComputer != null && !retryComputer.IsAlreadyRunning)
					{
						var items = RetryQueuePackage.OpenAll(retryComputer.Id).ToList();
						if (items.Any())
							items.OrderBy(item => item.Created).First().TryNow();

						retryComputer.LastTry = DateTime.Now;
						retryComputer.Save();
					}
				}
			}
			catch (Exception e)
			{
				Log.Current.Error(e);
			}
		}

		protected override void Execute()
		{
			RetryQueuePackage.RemoveExpiredPackages();
			// Expired packages are purged even outside enterprise mode; only the retrying itself
			// is gated by the license.
			if (ProductLicense.Current.IsNotEnterpriseMode)
				return;

			_lastExecute = DateTime.Now;

			// Computers tried longest ago come first, so one computer cannot starve the others
			// when threads are scarce.
			IOrderedEnumerable<RetryQueueComputer> computers = RetryQueueComputer.GetRetryComputers().OrderBy(item => item.LastTry);

			// The thread cap is the smaller of the two limits, e.g. 10 deployment and 4 server
			// threads allow 4 concurrent retries.
			int maxThreads = Math.Min(PerformanceSettings.Current.MaxDeploymentThreads, PerformanceSettings.Current.MaxServerThreads);
			// Every package not held by a deployment in this process gets its running state
			// updated, so a flag left set by an earlier run does not block it forever.
			RetryQueuePackage.UpdateIsRunning(RetryQueuePackage.GetAllIds().Except(_deployments.Keys.Select(item => item.RetryPackage.Id)));
			_queue.DequeueAll();
			foreach (RetryQueueComputer retryDeploymentComputer in computers)
			{
				// make sure no other threads are running against this computer
				// check here during this process so the computer is readded to the queue next time the service runs
				if (retryDeploymentComputer.IsAlreadyRunning)
					continue;

				// check to see if there is a thread already running for this computer
				if (_deployments.Keys.Select(item => item.RetryPackage.RetryQueueComputerId).Contains(retryDeploymentComputer.Id))
					continue;

				// get the retry packages for this computer
				var retryPackages = RetryQueuePackage.OpenAll(retryDeploymentComputer.Id).OrderBy(item => item.Created).AsList();
				if (!retryPackages.Any())
					continue;

				// Takes the oldest package that is not running and whose deployment still exists
				// for this computer.
				var retryPackage = retryPackages.FirstOrDefault(item => (!item.IsRunning && RetryQueueComputerDataManager.Current.HasDeployment(item.PackageId, item.RetryQueueComputerId)));
				if (retryPackage == null)
					continue;

				if (_deployments.Count < maxThreads)
				{
					StartRetryDeployment(retryPackage, retryDeploymentComputer);
				}
				else
				{
					// the max is reached so put the retry in the queue so it can be picked up when another thread is finished
					_queue.Enqueue(retryPackage);
				}
			}
		}

		private static TimeSpan GetExecuteInterval()
		{
			TimeSpan interval = TimeSpan.FromMinutes(1);
			if (AppInfo.IsQAMode)
				interval = TimeSpan.FromSeconds(5);

			return interval;
		}

		/// <summary>
		/// Runs when a retry deployment finishes. It re-queues the package if the failure was
		/// offline, otherwise tries it now, then uses the freed thread slot for the next queued
		/// package.
		/// </summary>
		private void RetryDeploymentFinished(Object sender, EventArgs eventArgs)
		{
			var deployment = sender as RetryQueueComputerDeployment;
			if (deployment != null)
			{
				if (deployment.Runner.Config.Conditions.LocalConditions.OfType<ComputerRunner.FailedCondition>().Any(item => RunnerException.IsOfflineException(item.Exception)))
				{
					deployment.RetryPackage.Enqueue();
				}
				else
				{
					deployment.RetryPackage.TryNow();
				}

				// Removed before the next package starts so the freed slot is counted.
				_deployments.TryRemove(deployment, out _);
				deployment.Dispose();

				// strat the next item in the queue if there is one
				if (_queue.TryDequeue(out RetryQueuePackage retryPackage))
				{
					// The computer is opened again because the queued package only carries its id.
					RetryQueueComputer retryComputer = RetryQueueComputer.Open(retryPackage.RetryQueueComputerId);
					StartRetryDeployment(retryPackage, retryComputer);
				}
			}
		}

		private void StartRetryDeployment(RetryQueuePackage retryPackage, [NotNull] RetryQueueComputer retryComputer)
		{
			try
			{
				var retryDeployment = new RetryQueueComputerDeployment(retryPackage, retryComputer);
				retryDeployment.Finished.Subscribe(RetryDeploymentFinished);
				// Added before Start, so a deployment that finishes at once is found and removed;
				// if the constructor throws, nothing is recorded and no thread slot is used.
				_deployments.TryAdd(retryDeployment, null);
				retryDeployment.Start();

				// Stamped with the start time of the pass, not the current time, so computers from
				// one pass keep the same LastTry ordering.
				retryComputer.LastTry = _lastExecute;
				retryComputer.Save();
			}
			catch (RetryQueueMissingPackageException)
			{
			}
			catch (Exception e)
			{
				Log.Current.Error(e, "Unable to start retry attempt");
			}
		}
	}
}
