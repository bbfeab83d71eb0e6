/*
 * Runs every 60 seconds to start heartbeat schedules for computers that ZALVOTOInventory reports
 * online since the previous run. Execute gathers those computers and, in QA mode, adds any names
 * queued through AddQaHeartbeatComputer. It then walks the enabled schedules whose heartbeat
 * triggers allow the current time and hands each one to StartHeartbeatSchedule. That method
 * narrows the schedule's computers to the online ones and creates one deployment per package.
 * _lastExecuted carries the query start from one run to the next, and the QA list is shared under
 * its own lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuabeNix.Analytics;
using QuabeNix.Analytics.EventData;
using QuabeNix.Analytics.EventData.Batch;
using QuabeNix.Data;
using QuabeNix.Diagnostics;
using QuabeNix.License;
using QuabeNix.ZALVOTODeploy.Diagnostics;
using QuabeNix.ZALVOTODeploy.Integration;
using QuabeNix.ZALVOTODeploy.Packages;
using QuabeNix.ScheduleTriggers;
using QuabeNix.Service;
using QuabeNix.Threading;

namespace QuabeNix.ZALVOTODeploy
{
    internal class StartHeartbeatScheduledDeployments : ServiceThread
    {
        private readonly IDeploymentDataManager _deploymentDataManager;
        private readonly IScheduleDataManager   _scheduleDataManager;
        /// <summary>
        /// Start of the next online-computer query. It begins at the default DateTime and advances
        /// only after the query and its log line succeed, so a failed query is repeated from the
        /// same time on the next run.
        /// </summary>
        private          DateTime               _lastExecuted;

        /// <summary>
        /// Names queued by the QA command. Both AddQaHeartbeatComputer and Execute lock the list
        /// itself before touching it.
        /// </summary>
        private readonly List<string> _qaHeartbeatComputers = new List<string>();
        /// <summary>
        /// Cleared after the first logged failure and never set again, so only one query failure
        /// per instance reaches the debug log.
        /// </summary>
        private          bool         _writeLog             = true;

        public StartHeartbeatScheduledDeployments(IScheduleDataManager scheduleDataManager, IDeploymentDataManager deploymentDataManager)
            : base(TimeSpan.FromSeconds(60))
        {
            _scheduleDataManager   = scheduleDataManager ?? throw new ArgumentNullException(nameof(scheduleDataManager));
            _deploymentDataManager = deploymentDataManager ?? throw new ArgumentNullException(nameof(deploymentDataManager));
        }

        /// <summary>Use for test purposes to trigger a heartbeat on a specific computer</summary>
        /// <param name="computerName">Name of the computer</param>
        public void AddQaHeartbeatComputer(string computerName)
        {
            lock (_qaHeartbeatComputers)
                _qaHeartbeatComputers.Add(computerName);

            RunImmediately();
        }

        /// <inheritdoc />
        protected override bool CanExecute()
        {
            // Execute runs only when the product and ZALVOTOInventory are both out of free mode
            // and the inventory installation is in compatible mode.
            return ProductLicense.Current.IsNotFreeMode &&
                   ZALVOTOInventoryInstallation.Current.IsNotFreeMode &&
                   ZALVOTOInventoryInstallation.Current.IsCompatibleMode;
        }

        /// <inheritdoc />
        protected override void Execute()
        {
            if (!ZALVOTOInventoryInstallation.Current.IsCompatibleMode)
                return;

            // Taken before the query, so the next window starts when this query was issued rather
            // than after processing finished.
            var now = DateTime.Now;

            try
            {
                // A null result counts as no computers. Example: a run at 10:00:00.000 stores
                // 10:00:00.001, so the next run asks for computers online since that time.
                var onlineComputers = (ZALVOTOInventoryDatabase.Current.GetOnlineComputers(_lastExecuted) ?? new List<ZALVOTOInventoryComputer>())
                                     .Select(item => new TargetComputer(item.HostName)).ToList();

                // If we are in qa mode and want to trigger certain computers
                if (AppInfo.IsQAMode)
                    lock (_qaHeartbeatComputers)
                    {
                        // QA names are merged and cleared only in QA mode. Outside it they stay
                        // queued.
                        onlineComputers.AddRange(_qaHeartbeatComputers.Select(item => new TargetComputer(item)));
                        _qaHeartbeatComputers.Clear();
                    }

                var namesLog = onlineComputers.Count > 0 ? onlineComputers.Select(item => item.Name).JoinWith(",") : string.Empty;
                Log.Current.Debug(DeployEventIds.Deployment.OnlineComputers, $"Online Computers: {onlineComputers.Count} since {_lastExecuted} - \"{namesLog}\"");

                // Ensure that the next run is always distinctly more recent than the last documented time or else we could miss some computers.
                _lastExecuted = now.AddMilliseconds(1);

                // With nothing online, no schedule is opened at all.
                if (onlineComputers.Count <= 0)
                    return;

                // Each schedule is started separately, so one failure does not stop the rest.
                foreach (var schedule in GetHeartbeatSchedules())
                {
                    try
                    {
                        StartHeartbeatSchedule(schedule, onlineComputers);
                    }
                    catch (Exception exception)
                    {
                        // StartHeartbeatSchedule records errors from its own try block itself.
                        // This catch sees what escapes before that block and stores it with
                        // wrapper exceptions stripped.
                        schedule.LastError = Error.Create(exception.StripWrapperExceptions());
                        _scheduleDataManager.SetLastError(schedule.Id, schedule.LastError);
                    }
                }
            }
            catch (Exception exception)
            {
                // Only write this one debug log since it will be a common problem.
                if (_writeLog)
                {
                    Log.Current.Debug(exception);
                    _writeLog = false;
                }
            }
        }

        /// <summary>
        /// Lazy sequence, so DateTime.Now is read per schedule as the caller enumerates. A schedule
        /// is yielded when any of its heartbeat triggers allows the current time.
        /// </summary>
        private IEnumerable<Schedule> GetHeartbeatSchedules()
        {
            foreach (var schedule in _scheduleDataManager.OpenAllHeartbeat() ?? Enumerable.Empty<Schedule>())
            {
                var triggers = schedule?.ScheduleTriggers?.Items?.OfType<HeartbeatTrigger>();
                // The null test comes first, so IsEnabled is never read on a null schedule. A
                // schedule with no heartbeat triggers gets an empty sequence and fails the Any
                // check below.
                if (triggers == null || !schedule.IsEnabled)
                    continue;

                if (triggers.Any(item => item.IsRunTimeAllowed(DateTime.Now)))
                    yield return schedule;
            }
        }

        private void StartHeartbeatSchedule([NotNull] Schedule schedule, [NotNull] IEnumerable<ITargetComputer> onlineComputers)
        {
            // If we are in free mode, do not keep running schedules since it will just eventually pop up an unlicensed message.
            // This is better than the alternative of support calls or tons of downloads of products not installed/licensed
            if (ProductLicense.Current.IsFreeMode)
                return;

            if (schedule?.Packages?.Items == null)
                return;

            try
            {
                // Passes true as the third event argument, where the timed scheduler passes false.
                MixPanelAnalyticTracker.Current.TrackBatchEvent(AnalyticsUsersServer.Current.GetAnalyticsUserId(User.Current.ID), MixPanelAnalyticTracker.GetOrgId(), new DeploymentScheduleExecuted(schedule.Targets.Count, schedule.Packages.Items.Count, true, () => AnalyticsSettings.Current.UseAnalytics && !AppInfo.IsQAMode));

                // Duplicates are removed, then only computers also in the online list remain,
                // compared by their equality. Example: schedule targets A, B and C with B and D
                // online gives just B.
                var scheduleComputers = (_scheduleDataManager.GetDeploymentComputers(schedule, false)?.Distinct() ?? Enumerable.Empty<ITargetComputer>()).Intersect(onlineComputers).ToList();
                if (scheduleComputers.Count <= 0)
                    return;

                foreach (var schedulePackage in schedule.Packages.Items)
                {
                    var package = schedulePackage.OpenPackage();
                    if (package == null)
                        continue;

                    Log.Current.Debug(DeployEventIds.Deployment.StartHeartbeatSchedule, "Starting Heartbeat Schedule {0} Package {1} {2}", schedule.Id, schedulePackage.Id, package.Path);

                    // One deployment per package, each for the same filtered computers. It is
                    // saved only if Create left it with targets.
                    var deployment = _deploymentDataManager.Create(schedule, package.Id, scheduleComputers);
                    if (deployment.Targets.IsNotEmpty())
                        _deploymentDataManager.Save(deployment);
                }

                // Reached only when every package was processed, so any earlier error is cleared.
                _scheduleDataManager.SetLastError(schedule.Id, Error.Empty);
            }
            catch (Exception exception)
            {
                Log.Current.Error(exception);
                // The error is recorded here with the wrapper intact and stays the schedule's last error.
                _scheduleDataManager.SetLastError(schedule.Id, Error.Create(exception));
            }
        }
    }
}
