/*
 * Runs Spiceworks group and computer synchronisation on a one-second service tick, gated by
 * CanExecute. Manual, restart or single-group requests pass at once; scheduled syncs wait the sync
 * interval after the later of the last success or last error, and hold off 30 seconds after a
 * connection setting changes. Execute marks the sync as running, refreshes one requested group or
 * every group, and records counts or the error in shared settings. OnPropertyChanged updates the
 * change time that CanExecute reads under the same lock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using QuabeNix.Diagnostics;
using QuabeNix.Spiceworks;
using QuabeNix.ZALVOTODeploy.Integration;
using QuabeNix.Stats;
using QuabeNix.Service;

// ReSharper disable LoopCanBeConvertedToQuery

namespace QuabeNix.ZALVOTODeploy
{
	internal class SpiceworksCacheThread : ServiceThread
	{
		private static readonly TimeSpan ChangeWait = TimeSpan.FromSeconds(30);
		private DateTime _lastChange = DateTime.MinValue;
		private object _lockLastChange = new object();

		public SpiceworksCacheThread() : base(TimeSpan.FromSeconds(1))
		{
			// A true IsRunning left in settings would make CanExecute return false on every tick,
			// so these flags start cleared.
			SpiceworksSettings.Current.IsRunning = false;
			SpiceworksSettings.Current.DoManualSync = false;
			SpiceworksSettings.Current.RestartSync = false;
			// Modified settings at startup count as a fresh change, so the first scheduled sync
			// waits 30 seconds.
			if (SpiceworksSettings.Current.IsModified)
			{
				lock (_lockLastChange)
				{
					_lastChange = DateTime.Now;
				}
			}

			SpiceworksSettings.Current.PropertyChanged.Published += OnPropertyChanged;

			LogStats();
		}

		protected override bool CanExecute()
		{
			if (SpiceworksSettings.Current.IsRunning)
				return false;
			if (!SpiceworksSettings.Current.IsConfigured)
				return false;
			// Explicit requests skip IsEnabled, the interval and the change wait, but not the
			// running or configured checks.
			if (SpiceworksSettings.Current.DoManualSync || SpiceworksSettings.Current.RestartSync || SpiceworksSettings.Current.RequestGroupSync != null)
				return true;
			if (!SpiceworksSettings.Current.IsEnabled)
				return false;

			lock (_lockLastChange)
			{
				// A zero interval turns off scheduled syncs; a change at 10:00:00 blocks a tick at
				// 10:00:20, since 20 seconds is under 30.
				if ((SpiceworksSettings.Current.SyncInterval == TimeSpan.Zero) || ((DateTime.Now - _lastChange) < ChangeWait))
					return false;
			}

			DateTime? lastTry = SpiceworksSettings.Current.LastSync ?? SpiceworksSettings.Current.SyncErrorTime;
			if (lastTry == null)
				return true;

			// Uses the later time: LastSync 09:00 and SyncErrorTime 09:30 with a one-hour interval
			// give the next sync after 10:30.
			if (SpiceworksSettings.Current.LastSync != null && SpiceworksSettings.Current.SyncErrorTime != null)
			{
				lastTry =
					SpiceworksSettings.Current.LastSync > SpiceworksSettings.Current.SyncErrorTime ?
						SpiceworksSettings.Current.LastSync :
						SpiceworksSettings.Current.SyncErrorTime;
			}

			return ((DateTime.Now - lastTry) > SpiceworksSettings.Current.SyncInterval);
		}

		protected override void Execute()
		{
			SpiceworksSettings.Current.IsRunning = true;

			try
			{
				// The request is taken and cleared before work, so one made during the sync stays
				// set for the next run.
				SpiceworksCollectionId groupId = SpiceworksSettings.Current.RequestGroupSync;
				SpiceworksSettings.Current.RequestGroupSync = null;
				SpiceworksSettings.Current.CurrentSyncTotalGroups = 0;
				SpiceworksSettings.Current.CurrentSyncedGroups = 0;
				SpiceworksSettings.Current.DoManualSync = false;
				bool restart = SpiceworksSettings.Current.RestartSync;
				SpiceworksSettings.Current.RestartSync = false;
				if (restart)
					SpiceworksSettings.Current.Reconnect();

				var cache = new SpiceworksCache();
				// A requested group that is not in the cache falls through to a full sync.
				if (groupId != null && cache.Groups.ContainsKey(groupId))
				{
					SpiceworksSettings.Current.CurrentSyncTotalGroups = 1;

					var group = cache.Groups[groupId];
					if (group.Name.IsEmpty())
						group = SpiceworksSettings.Current.Server.GetGroup(group.Id);

					var computers = SpiceworksSettings.Current.Server.GetGroupComputers(group).ToList();
					SpiceworksGroup.RefreshGroup(group, computers.OfType<SpiceworksComputer>().AsList());
				}
				else
				{
					var groups = SpiceworksSettings.Current.Server.GetAllGroups().ToList();

					var groupComputers = new Dictionary<SpiceworksCollectionId, List<SpiceworksComputer>>();
					SpiceworksSettings.Current.CurrentSyncTotalGroups = groups.Count;
					foreach (SpiceworksGroup group in groups)
					{
						// A restart request mid-loop abandons the sync without Refresh or a new
						// LastSync; RestartSync stays true, so the next tick starts again.
						if (SpiceworksSettings.Current.RestartSync)
							return;
						try
						{
							SpiceworksSettings.Current.CurrentSyncedGroups++;
							groupComputers[group.Id] = SpiceworksSettings.Current.Server.GetGroupComputers(group.Id, groups).OfType<SpiceworksComputer>().AsList();
						}
						catch (Exception e)
						{
							// A failing group is logged and left out of the dictionary while the
							// loop goes on.
							e.Data["Group"] = group.FriendlyName;
							Log.Current.Debug(e);
						}
					}

					SpiceworksGroup.Refresh(groups, groupComputers);
				}

				SpiceworksSettings.Current.SyncedGroups = SpiceworksGroup.Count();
				SpiceworksSettings.Current.SyncedComputers = SpiceworksComputer.Count();
				SpiceworksSettings.Current.LastSync = DateTime.Now;
				SpiceworksSettings.Current.SyncErrorTime = null;
				SpiceworksSettings.Current.SyncError = Error.Empty;
			}
			catch (Exception e)
			{
				// Cleared so a failed restart does not rerun every second; SyncErrorTime now
				// drives the wait.
				SpiceworksSettings.Current.RestartSync = false;
				SpiceworksSettings.Current.SyncErrorTime = DateTime.Now;
				SpiceworksSettings.Current.SyncError = Error.Create(e);
			}
			finally
			{
				SpiceworksSettings.Current.CurrentSyncTotalGroups = 0;
				SpiceworksSettings.Current.CurrentSyncedGroups = 0;
				SpiceworksSettings.Current.IsRunning = false;

				LogStats();
			}
		}

		private void LogStats()
		{
			StatsServer.Current.Save("SC", DateTime.Now, SpiceworksSettings.Current.IsEnabled, SpiceworksSettings.Current.IsConfigured, SpiceworksGroup.GetCount(), SpiceworksComputer.GetCount());
		}

		private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Only connection settings restart the 30-second wait.
			if (
				e.HasProperty(SpiceworksSettings.UserNameSetting.Property.Name) || e.HasProperty(SpiceworksSettings.PortSetting.Property.Name) || e.HasProperty(SpiceworksSettings.HostNameSetting.Property.Name) || e.HasProperty(SpiceworksSettings.PasswordSetting.Property.Name) || e.HasProperty(SpiceworksSettings.UseSSLSetting.Property.Name))
			{
				lock (_lockLastChange)
				{
					_lastChange = DateTime.Now;
				}
			}
		}
	}
}
