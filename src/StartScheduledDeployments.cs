/*
 * Polls every second for time-based schedules that are due and creates their deployments. It keeps
 * a cache of schedules that is reloaded in full every five minutes and patched through
 * ScheduleChanged from the data manager's delete, insert and update events. On each tick, every
 * cached schedule is asked for its next run time after the previous tick and started when that
 * time has arrived.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using QuabeNix.Analytics;
using QuabeNix.Analytics.EventData;
using QuabeNix.Analytics.EventData.Batch;
using QuabeNix.Data;
using QuabeNix.Diagnostics;
using QuabeNix.License;
using QuabeNix.ZALVOTODeploy.Diagnostics;
using QuabeNix.ZALVOTODeploy.Packages;
using QuabeNix.Service;
using QuabeNix.Threading;

namespace QuabeNix.ZALVOTODeploy
{
    internal class StartScheduledDeployments : ServiceThread
    {
        private readonly IScheduleDataManager _scheduleDataManager;

        private readonly IDeploymentDataManager _deploymentDataManager;
        /// <summary>
        /// Starts at the default DateTime, so the first tick performs a full load.
        /// </summary>
        private DateTime _lastRefresh;

        /// <summary>
        /// Keyed by schedule id. It is replaced wholesale on reload and per entry on change events.
        /// </summary>
        private readonly ConcurrentDictionary<ScheduleId, Schedule> PendingSchedules = Threads.SafeDictionary<ScheduleId, Schedule>();

        // We will only start schedules that are within our current package start window.
        private          DateTime        _packageStartWindow = DateTime.Now;

        /// <inheritdoc />
        public StartScheduledDeployments(IScheduleDataManager scheduleDataManager, IDeploymentDataManager deploymentDataManager) : base(TimeSpan.FromSeconds(1))
        {
            _scheduleDataManager   = scheduleDataManager;
            _deploymentDataManager = deploymentDataManager;

            // These events keep the cache current between full reloads. The handler takes the same
            // lock as the reload.
            _scheduleDataManager.Deleted.Published  += ScheduleChanged;
            _scheduleDataManager.Inserted.Published += ScheduleChanged;
            _scheduleDataManager.Updated.Published  += ScheduleChanged;
        }

        /// <inheritdoc />
        protected override bool CanExecute()
        {
            return ProductLicense.Current.IsNotFreeMode;
        }

        /// <inheritdoc />
        protected override void Execute()
        {
            // Only refresh every 5 minutes...
            if (_lastRefresh.Elapsed().TotalMinutes >= 5)
            {
                // Full reload every 5 minutes also drops entries whose change events were missed;
                // it holds the cache so a change event cannot be overwritten by an older copy.
                lock (PendingSchedules)
                {
                    PendingSchedules.Clear();
                    _scheduleDataManager.OpenAll().ForEach(item => PendingSchedules[item.Id] = item);
                }
                _lastRefresh = DateTime.Now;
            }

            var now = DateTime.Now;
            // ToList takes a snapshot so change events can alter the dictionary while the loop
            // runs. A failing schedule is logged as a warning and the rest still run.
            foreach (var schedule in PendingSchedules.Values.ToList())
                try
                {
                    // The window start is the previous tick's time, or construction time on the
                    // first tick. Example: with ticks at 10:00:00 and 10:00:01 and a run due at
                    // 10:00:00.5, the second tick finds it due, and the tick after uses 10:00:01
                    // as its start.
                    var nextRun = schedule.GetNextRunTime(_packageStartWindow);
                    if (nextRun <= now)
                        StartSchedule(schedule);
                }
                catch (Exception exception)
                {
                    Log.Current.Warning(exception);
                }

            // Set to the time taken before the loop, so the next window joins this one with no gap
            // even if starting schedules took long.
            _packageStartWindow = now;
        }

        private void ScheduleChanged(ScheduleId scheduleId)
        {
            lock (PendingSchedules)
            {
                // Remove, then reopen. When Open returns null, as for a deleted schedule, the
                // entry stays removed.
                PendingSchedules.TryRemove(scheduleId, out _);

                var schedule = _scheduleDataManager.Open(scheduleId);
                if (schedule != null)
                    PendingSchedules.TryAdd(scheduleId, schedule);
            }
        }

        private void StartSchedule([NotNull] Schedule schedule)
        {
            // If we are in free mode, do not keep running schedules since it will just eventually pop up an unlicensed message. This is better than the alternative of support calls or tons of downloads of products not installed/licensed
            if (ProductLicense.Current.IsFreeMode)
                return;

            try
            {
                MixPanelAnalyticTracker.Current.TrackBatchEvent(AnalyticsUsersServer.Current.GetAnalyticsUserId(User.Current.ID), MixPanelAnalyticTracker.GetOrgId(), new DeploymentScheduleExecuted(schedule.Targets.Count, schedule.Packages.Items.Count, false, () => AnalyticsSettings.Current.UseAnalytics && !AppInfo.IsQAMode));

                // The computer list is read once and shared by the deployment of every package.
                var computers = _scheduleDataManager.GetDeploymentComputers(schedule, false).ToList();
                foreach (var schedulePackage in schedule.Packages.Items)
                {
                    var package = schedulePackage.OpenPackage();
                    if (package == null)
                        continue;

                    Log.Current.Debug(DeployEventIds.Deployment.StartingSchedlue, "Starting Schedule {0} Package {1} {2}", schedule.Id, schedulePackage.Id, package.Path);

                    var deployment = _deploymentDataManager.Create(schedule, package.Id, computers);
                    // Saved only when Create produced targets.
                    if (deployment.Targets.IsNotEmpty())
                        _deploymentDataManager.Save(deployment);
                }

                // Clears any earlier error once all packages are handled. A failure records the
                // full exception instead.
                _scheduleDataManager.SetLastError(schedule.Id, Error.Empty);
            }
            catch (Exception exception)
            {
                Log.Current.Error(exception);
                _scheduleDataManager.SetLastError(schedule.Id, Error.Create(exception));
            }
        }
    }
}
