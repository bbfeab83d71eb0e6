/*
 * Runs one deployment across its target computers. The constructor loads schedule, credential and
 * filter data and builds one ComputerRunner per deployment computer. StartComputers launches
 * runners within server-wide and per-deployment thread limits. UpdateStatus polls runner statuses,
 * saves the changes in one SQLite transaction and drops finished computers once that commit
 * succeeds. Static state (the running host names and the running total) is shared by every
 * instance, so a host is not started twice across deployments and the server limit counts all of
 * them. Abort and ReconcileGlobalRunningState adjust that shared state directly.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuabeNix;
using QuabeNix.Analytics;
using QuabeNix.Authentication;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;
using QuabeNix.ZALVOTODeploy;
using QuabeNix.ZALVOTODeploy.Integration;
using QuabeNix.ZALVOTODeploy.Packages;
using QuabeNix.ZALVOTODeploy.PerformanceCounters;
using QuabeNix.ZALVOTODeploy.Settings;
using QuabeNix.Runner;
using QuabeNix.Server;
using QuabeNix.Threading;
using Microsoft.CodeAnalysis;

namespace QuabeNix.ZALVOTODeploy.Deployments
{
	internal sealed class DeploymentRunner : IDisposable
	{
		/// <summary>
		/// Shared by all instances: the host names of started runners. StartComputers skips these,
		/// and entries are removed when a runner finishes or is aborted.
		/// </summary>
		private static readonly HashSet<TargetHostName> AllRunningHostNames = new HashSet<TargetHostName>();
		/// <summary>
		/// Server-wide count of running computers. It is changed with Interlocked and compared
		/// against MaxServerThreads in StartComputers.
		/// </summary>
		private static int _allRunningComputersTotal;
		private readonly PackageId _packageId;
		/// <summary>
		/// Runners this deployment started that have not yet finished or been aborted.
		/// </summary>
		private readonly HashSet<ComputerRunner> _runningComputers = new HashSet<ComputerRunner>();
		/// <summary>
		/// Runners whose last status was Waking. StartComputers does not count them against
		/// MaxDeploymentThreads, and a queued-only Abort aborts them along with queued ones.
		/// </summary>
		private readonly HashSet<ComputerRunner> _wakingComputers = new HashSet<ComputerRunner>();
		private readonly Random _random = new Random();
		/// <summary>
		/// Runners whose finished status was saved in an uncommitted pass, mapped to the status
		/// they had just before finishing. UpdateStatus clears this only after the commit succeeds.
		/// </summary>
		private readonly Dictionary<ComputerRunner, ComputerRunnerStatus> _pendingFinished = new Dictionary<ComputerRunner, ComputerRunnerStatus>();
		/// <summary>
		/// Last status seen for each runner. UpdateComputers compares it with CurrentStatus to skip
		/// unchanged runners, and UpdateStatus restores it if the transaction fails.
		/// </summary>
		private readonly Dictionary<ComputerRunner, ComputerRunnerStatus> _computerStatusCache;
		private readonly IReadOnlyDictionary<TargetHostName, ScheduleComputer> _scheduleComputers;
		private readonly TimeSpan _scheduleTimeout;
		/// <summary>
		/// Starts as every runner. IsFinished becomes true once it is empty.
		/// </summary>
		private readonly HashSet<ComputerRunner> _unfinishedComputers;
		private readonly ComputerRunner[] _computers;
		private DeploymentComputerCounts _computerCounts;

		public DeploymentRunner([NotNull] Deployment deployment, [NotNull] PackageId packageId, [NotNull] PackageDefinition packageDefinition)
		{
			Deployment = deployment ?? throw new ArgumentNullException(nameof(deployment));
			_packageId = packageId ?? throw new ArgumentNullException(nameof(packageId));

			_scheduleTimeout = DataManager.Schedules.GetDeploymentTimeout(deployment.ScheduleId);
			// Grouping by host name keeps ToDictionary from throwing on duplicate names; when two
			// rows share a name, the first one wins.
			_scheduleComputers = DataManager.ScheduleComputers
				.OpenAll(Deployment.ScheduleId, Deployment.PackageId)
				.GroupBy(item => new TargetHostName(item.Name))
				.ToDictionary(item => item.Key, item => item.First());

			// These use On-Demand because we want to avoid having two results in memory if someone were to run
			// concurrent deployments (or multiple Steps in one package running in parallel).
			var deploymentCredentials = DataManager.Credentials.OpenOrDefault(deployment.UserId);
			var inventoryCredentials = new OnDemand<IReadOnlyDictionary<TargetHostName, Credentials>>(GetInventoryCredentials);
			var targetFilters = TargetFilterDataManager.Current.OpenAll();
			_computers = DataManager.Computers.OpenByDeployment(deployment.Id).Select(item => new ComputerRunner(Deployment, targetFilters, item, inventoryCredentials, deploymentCredentials, packageDefinition)).ToArray();
			_unfinishedComputers = _computers.ToHashSet();
			// Seeded with each runner's initial status, so the first update saves only what
			// changed after construction.
			_computerStatusCache = _computers.ToDictionary(item => item, item => item.CurrentStatus);
			_computerCounts = DeploymentDataManager.Current.GetComputerCounts(Deployment.Id);
			// Dispose removes this subscription.
			DeploymentComputerDataManager.Current.Prioritized += DeploymentsPrioritized;
		}

		/// <summary>
		/// Stamps the given time on each unfinished runner whose source computer id is in the list.
		/// Runners already finished are left alone.
		/// </summary>
		private void DeploymentsPrioritized(object sender, (List<DeploymentComputerId>, DateTime) e)
		{
			if (e.Item1.Any())
			{
				_unfinishedComputers.Where(item => e.Item1.Contains(item.SourceComputer.Id))
					.ForEach(item => item.SourceComputer.Prioritized = e.Item2);
			}
		}

		/// <summary>
		/// True when some runner is still queued and carries a priority time. Returns false while
		/// _computers is null.
		/// </summary>
		internal bool AnyPrioritized => _computers?.Any(item => item.SourceComputer.IsQueued && item.SourceComputer.Prioritized.HasValue) ?? false;

		public Deployment Deployment { get; }
		public bool IsFinished => _unfinishedComputers.IsEmpty();

		public void Abort(bool onlyQueued = false)
		{
			// With onlyQueued false, every unfinished runner is aborted; otherwise only queued or
			// waking ones are. All aborts complete before any state changes.
			var computersToAbort = _unfinishedComputers.Where(c => !onlyQueued || c.CurrentStatus.Status == DeploymentComputerStatus.Queued || _wakingComputers.Contains(c)).ToList();
			Task.WaitAll(computersToAbort.Select(item => item.AbortAsync()).ToArray());

			if (onlyQueued)
			{
				// Partial abort: only the selected ids are marked aborted, and only those among
				// them that were running release their shared slots.
				DeploymentDataManager.Current.Abort(Deployment.Id, computersToAbort.Select(c => c.Id));
				var abortedRunning = computersToAbort.Where(_runningComputers.Contains).ToList();
				RemoveRunningCount(abortedRunning.Count);
				AllRunningHostNames.ExceptWith(abortedRunning.Select(item => item.ResolvedHostName));
				_runningComputers.RemoveItems(abortedRunning);
				_unfinishedComputers.RemoveItems(computersToAbort);
				_wakingComputers.RemoveItems(computersToAbort);
			}
			else
			{
				DeploymentDataManager.Current.Abort(Deployment.Id);
				// Full abort: every running slot this deployment holds is released from the shared
				// total and host set.
				RemoveRunningCount(_runningComputers.Count);
				AllRunningHostNames.ExceptWith(_runningComputers.Select(item => item.ResolvedHostName));
				_unfinishedComputers.Clear();
				_pendingFinished.Clear();
				_runningComputers.Clear();
				_wakingComputers.Clear();
			}

			// A partial abort that selected nothing has nothing to save. After a full abort,
			// IsFinished is true, so UpdateStatus only writes something when the deployment has no
			// computers at all.
			if (!onlyQueued || computersToAbort.Count > 0)
			{
				UpdateStatus();
			}

			void RemoveRunningCount(int count)
			{
				// Subtracts the aborted running computers from the shared total and clamps at zero
				// if it goes negative.
				if (Interlocked.Add(ref _allRunningComputersTotal, -count) < 0)
				{
					Interlocked.Exchange(ref _allRunningComputersTotal, 0);
				}
			}
		}

		/// <summary>
		/// Returns true after aborting queued and waking runners when the deployment row is gone,
		/// is Aborting, or has outlived its schedule timeout. Running runners keep going. Database
		/// lookups happen only when something queued or waking exists.
		/// </summary>
		private bool AbortIfAlreadyFinished()
		{
			bool anyUnfinished = _unfinishedComputers.Any(c => c.CurrentStatus.Status == DeploymentComputerStatus.Queued);
			bool anyWaking = _wakingComputers.IsNotEmpty();
			if (!anyUnfinished && !anyWaking)
			{
				return false;
			}

			bool deploymentIsGone = !DataManager.Deployments.Exists(Deployment.Id);
			bool deploymentIsAborting = DataManager.Deployments.GetStatus(Deployment.Id) == DeploymentStatus.Aborting;
			if (deploymentIsGone || deploymentIsAborting)
			{
				Abort(onlyQueued: true);
				return true;
			}

			// TimeSpan.MaxValue means no timeout. For example, with a 2-hour timeout, a deployment
			// created 3 hours ago has its queued runners aborted.
			if (_scheduleTimeout != TimeSpan.MaxValue && Deployment.Created.Elapsed() > _scheduleTimeout)
			{
				Abort(onlyQueued: true);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Maps each runner's host name to its inventory scan credentials; returns null when the
		/// inventory lookup returns null.
		/// </summary>
		[CanBeNull]
		private IReadOnlyDictionary<TargetHostName, Credentials> GetInventoryCredentials()
		{
			var hostNames = _computers.Select(item => item.ResolvedHostName.FullyQualifiedName).ToList();
			var credentials = ZALVOTOInventoryDatabase.Current.GetScanUsers(hostNames);
			return credentials?.ToDictionary(item => new TargetHostName(item.Key), item => item.Value);
		}

		public void StartComputers([NotNull] IEnumerable<DeploymentRunner> deployments, bool startPriority)
		{
			ContractPreconditions.ThrowOnArgumentIsNull(deployments, nameof(deployments));

			// Built on the first loop pass, then updated as each runner starts, so the queries run
			// only once per call.
			HashSet<TargetHostName> unavailableComputers = null;
			List<ComputerRunner> availableComputers = null;
			deployments = deployments.AsList();
			// Stops at the server maximum. Outside priority mode it also stops at the
			// per-deployment maximum, which excludes waking runners: with a limit of 5 and 6
			// running, 2 of them waking, 4 < 5, so one more can start.
			while (_allRunningComputersTotal < PerformanceSettings.Current.MaxServerThreads && (startPriority || _runningComputers.Count - _wakingComputers.Count < PerformanceSettings.Current.MaxDeploymentThreads))
			{
				if (unavailableComputers == null)
				{
					// Outside priority mode, hosts with unfinished work in lower-id deployments
					// are reserved for those deployments, so older deployments go first on a
					// shared host.
					unavailableComputers = deployments
						.Where(item => !startPriority && item.Deployment.Id.AsInt() < Deployment.Id.AsInt())
						.SelectMany(item => item._unfinishedComputers)
						.Select(item => item.ResolvedHostName)
						.ToHashSet();
					unavailableComputers.UnionWith(AllRunningHostNames);

					availableComputers = _unfinishedComputers
						.Where(runner => !unavailableComputers.Contains(runner.ResolvedHostName))
						.ToList();
				}

				if (availableComputers.IsEmpty())
				{
					break;
				}

				ComputerRunner computer;
				if (startPriority)
				{
					// Starts the most recently prioritized runner first; the loop ends once no
					// prioritized runner is left.
					computer = availableComputers
						.Where(item => item.SourceComputer.Prioritized != null)
						.OrderByDescending(item => item.SourceComputer.Prioritized)
						.FirstOrDefault();
					if (computer == null)
					{
						break;
					}
				}
				else
				{
					computer = availableComputers[_random.Next(availableComputers.Count)];
				}

				// The running total is raised only when the runner was not already in the set.
				if (_runningComputers.Add(computer))
				{
					Interlocked.Increment(ref _allRunningComputersTotal);
				}
				AllRunningHostNames.Add(computer.ResolvedHostName);

				// Keeps a second runner for the same host from starting in this call.
				unavailableComputers.Add(computer.ResolvedHostName);
				computer.Start();
				UpdatePerformanceCounters();
				availableComputers.Remove(computer);
			}
		}

		/// <summary>
		/// Overwrites the shared host set, running total and counter with the running runners of
		/// the given instances. Running runners of instances not passed in no longer count.
		/// </summary>
		internal static void ReconcileGlobalRunningState([NotNull] IEnumerable<DeploymentRunner> runners)
		{
			var runningComputers = runners.SelectMany(runner => runner._runningComputers).ToList();

			AllRunningHostNames.Clear();
			AllRunningHostNames.UnionWith(runningComputers.Select(computer => computer.ResolvedHostName));
			Interlocked.Exchange(ref _allRunningComputersTotal, runningComputers.Count);
			DeploymentCounters.NumberOfRunningDeployments.RawValue = runningComputers.Count;
		}

		/// <summary>
		/// Runs inside UpdateStatus's transaction. A runner is still in _pendingFinished here only
		/// if an earlier pass failed to commit; its finish is saved again against the status it had
		/// before finishing.
		/// </summary>
		private void UpdateComputers(SqliteConnection db)
		{
			ComputerRunner[] unfinishedComputers = _unfinishedComputers.ToArray();
			var updated = new List<ComputerRunner>();
			foreach (ComputerRunner computer in unfinishedComputers)
			{
				if (_pendingFinished.TryGetValue(computer, out ComputerRunnerStatus pendingStatus))
				{
					// Don't fail the deployment on a comm error since it finished fine.
					// If the DeploymentComputer has already been marked Finished, something
					// else killed the deployment and we don't want to reset it
					if (DeploymentComputerDataManager.Current.GetIsFinished(computer.Id))
					{
						continue; // already finished, no sense marking it again.
					}

					ComputerRunnerStatus status = computer.CurrentStatus;
					status.Save(db, pendingStatus, computer.GetCredentials(), computer.ResolvedHostName);
					UpdatedScheduleComputers(db, status, computer.SourceTargetName, computer.ResolvedHostName);
					updated.Add(computer); // Should be removed from _unfinishedComputers below.
					continue;
				}

				var currentStatus = computer.CurrentStatus;
				ComputerRunnerStatus cachedStatus = _computerStatusCache[computer];
				_computerStatusCache[computer] = currentStatus;

				// Check if this DeploymentComputer was set to Finished outside of our teensy tiny app domain.
				// Save a tiny bit of network traffic by checking the local data and seeing if we already know
				// this is finished-finished.
				if (currentStatus.IsNotFinished && DeploymentComputerDataManager.Current.GetIsFinished(computer.Id))
				{
					computer.AbortAsync().FireAndForget();
					continue;
				}

				// An unchanged, unfinished runner needs no save or publish.
				if (currentStatus.IsNotFinished && cachedStatus.Equals(currentStatus))
				{
					continue;
				}

				// The cached status is passed as the previous value, so the save sees the
				// transition.
				currentStatus.Save(db, cachedStatus, computer.GetCredentials(), computer.ResolvedHostName);

				if (currentStatus.IsFinished)
				{
					// Only log the first time it's set to finished.
					MixPanelAnalyticTracker.Current.TrackSingleEvent(AnalyticEventName.DeploymentCompleted,
						AnalyticsUsersServer.Current?.GetAnalyticsUserId(User.Current.ID),
						new
						{
							PackageName = Deployment?.PackageName ?? string.Empty,
							Status = currentStatus.Status.AsString(),
							Error = currentStatus.Error?.Message ?? string.Empty
						},
						AnalyticsSettings.Current.UseAnalytics);

					// Mark this as pending finished so we don't set it to finished a second time.
					_pendingFinished[computer] = cachedStatus;
					// Frees the finished runner's slot in the per-deployment and shared running
					// state.
					_wakingComputers.Remove(computer);
					if (_runningComputers.Remove(computer) && Interlocked.Decrement(ref _allRunningComputersTotal) < 0)
					{
						// This should only happen in retarded developer cases (i.e. debugging in C#)
						Interlocked.Exchange(ref _allRunningComputersTotal, 0);
					}

					AllRunningHostNames.Remove(computer.ResolvedHostName);
					UpdatedScheduleComputers(db, currentStatus, computer.SourceTargetName, computer.ResolvedHostName);
				}

				if (currentStatus.Status == DeploymentComputerStatus.Waking)
				{
					_wakingComputers.Add(computer);
				}
				else
				{
					_wakingComputers.Remove(computer);
				}

				updated.Add(computer);
			}

			// Equal counts mean every remaining computer finished in this pass. For example, 3
			// unfinished with 3 pending gives SaveFinished.
			if (_unfinishedComputers.Count == _pendingFinished.Count)
			{
				DataManager.Deployments.SaveFinished(db, Deployment);
			}
			else if (Deployment.Status == DeploymentStatus.Running)
			{
				DataManager.Deployments.SaveRunning(db, Deployment);
			}

			// Publish the updated deployment computer count.
			DeploymentComputerCounts counts = DeploymentDataManager.Current.GetComputerCounts(Deployment.Id);
			// Publishes the counts only when they differ from the last values seen.
			if (_computerCounts != counts)
			{
				_computerCounts = counts;
				DeploymentServer.Current.PublishDeploymentComputerCountsUpdated(counts);
			}

			// Publish updated deployment computers
			DataManager.Computers.PublishAllUpdated(updated.Select(item => item.Id));
		}

		/// <summary>
		/// Does nothing for an unscheduled deployment. Otherwise it bumps the schedule computer's
		/// success or fail count, creating the record first if it is missing.
		/// </summary>
		private void UpdatedScheduleComputers(SqliteConnection db, ComputerRunnerStatus status, TargetHostName sourceTargetName, TargetHostName resolvedHostName)
		{
			if (Deployment.ScheduleId == null)
			{
				return;
			}

			// If we're a schedule recreate it if it's missing. The schedule
			// could have been deleted by the user after we started.
			if (!_scheduleComputers.TryGetValue(sourceTargetName, out ScheduleComputer item))
			{
				item = DataManager.ScheduleComputers.Create(db, _packageId, Deployment.ScheduleId, ref resolvedHostName);
			}

			if (status.IsSuccessful)
			{
				DataManager.ScheduleComputers.IncrementSuccessCount(db, item.Id);
			}

			if (status.IsFailed)
			{
				DataManager.ScheduleComputers.IncrementFailCount(db, item.Id);
			}
		}

		/// <summary>
		/// Short names for the Current data manager instances used by this class.
		/// </summary>
		private static class DataManager
		{
			public static IDeploymentComputerDataManager Computers => DeploymentComputerDataManager.Current;
			public static ICredentialsDataManager Credentials => CredentialsDataManager.Current;
			public static IDeploymentDataManager Deployments => DeploymentDataManager.Current;
			public static ScheduleComputerDataManager ScheduleComputers => ScheduleComputerDataManager.Current;
			public static ScheduleDataManager Schedules => ScheduleDataManager.Current;
		}

		private void UpdatePerformanceCounters()
		{
			// Mirrors the shared running total into the performance counter.
			DeploymentCounters.NumberOfRunningDeployments.RawValue = _allRunningComputersTotal;
		}

		/// <summary>
		/// The order matters: finished check, then abort check, then a cache snapshot, then the
		/// transaction. Any failure inside rolls back the in-memory state.
		/// </summary>
		public void UpdateStatus()
		{
			if (IsFinished)
			{
				if (_computers.Length == 0)
				{
					SaveEmptyFinished();
				}

				return;
			}

			if (AbortIfAlreadyFinished())
			{
				return;
			}

			// Copied before UpdateComputers changes the cache, so the finally block can restore
			// it.
			var cachedStatuses = new Dictionary<ComputerRunner, ComputerRunnerStatus>(_computerStatusCache);
			using (SqliteConnection db = DatabaseManager.Current.Connect())
			using (ISqliteTransaction transaction = db.BeginTransaction())
			{
				bool completed = false;
				try
				{
					UpdateComputers(db);

					transaction.Commit();
					completed = true;
				}
				finally
				{
					// Removal happens only after a successful commit, so a failed write leaves the
					// computers to be retried next time, with their cached statuses restored.
					if (completed)
					{
						foreach (ComputerRunner computer in _pendingFinished.Keys)
						{
							_unfinishedComputers.Remove(computer);
						}
						_pendingFinished.Clear();
					}
					else
					{
						foreach (var item in cachedStatuses)
						{
							_computerStatusCache[item.Key] = item.Value;
						}
					}
				}
			}
		}

		/// <summary>
		/// Marks a deployment that has no computers as finished, unless it is already Aborting.
		/// </summary>
		private void SaveEmptyFinished()
		{
			// Walking right up to the line of other code manipulating data lists to make sure that one data manager call doesn't overwrite this one somehow
			if (DataManager.Deployments.GetStatus(Deployment.Id) == DeploymentStatus.Aborting)
			{
				return;
			}

			using (SqliteConnection db = DatabaseManager.Current.Connect())
			using (ISqliteTransaction transaction = db.BeginTransaction())
			{
				DataManager.Deployments.SaveFinished(db, Deployment);
				transaction.Commit();
			}
		}

		/// <summary>
		/// Unsubscribes from prioritization events, disposes each runner and clears the array's
		/// references.
		/// </summary>
		public void Dispose()
		{
			DeploymentComputerDataManager.Current.Prioritized -= DeploymentsPrioritized;
			_computers.ForEach(item => item?.Dispose());
			Array.Clear(_computers, 0, _computers.Length);
		}
	}
}
