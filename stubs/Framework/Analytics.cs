// Stand-in for usage analytics (MixPanel): events go to the debug log only.
using System;
using Newtonsoft.Json;
using QuabeNix.Analytics.EventData;
using QuabeNix.Data;
using QuabeNix.Diagnostics;

namespace QuabeNix.Analytics
{
	public enum AnalyticEventName
	{
		DeploymentCompleted
	}

	public sealed class AnalyticsSettings : SettingsBase<AnalyticsSettings>
	{
		public bool UseAnalytics { get => Get(false); set => Set(value); }
	}

	public sealed class User
	{
		public static User Current { get; } = new User();

		public string ID { get; } = Environment.UserName;
	}

	public sealed class AnalyticsUsersServer
	{
		public static AnalyticsUsersServer Current { get; } = new AnalyticsUsersServer();

		public string GetAnalyticsUserId(string userId) => userId;
	}

	public sealed class MixPanelAnalyticTracker
	{
		public static MixPanelAnalyticTracker Current { get; } = new MixPanelAnalyticTracker();

		public static string GetOrgId() => Environment.MachineName;

		public void TrackSingleEvent(AnalyticEventName name, string userId, object properties, bool enabled)
		{
			if (enabled)
			{
				Log.Current.Debug($"Analytics {name} user={userId} {JsonConvert.SerializeObject(properties)}");
			}
		}

		public void TrackBatchEvent(string userId, string orgId, BatchEvent batchEvent)
		{
			if (batchEvent.ShouldTrack())
			{
				Log.Current.Debug($"Analytics {batchEvent.GetType().Name} user={userId} org={orgId} {JsonConvert.SerializeObject(batchEvent)}");
			}
		}
	}
}

namespace QuabeNix.Analytics.EventData
{
	public abstract class BatchEvent
	{
		protected BatchEvent(Func<bool> shouldTrack) => ShouldTrack = shouldTrack;

		[JsonIgnore]
		public Func<bool> ShouldTrack { get; }
	}
}

namespace QuabeNix.Analytics.EventData.Batch
{
	public sealed class DeploymentScheduleExecuted : BatchEvent
	{
		public DeploymentScheduleExecuted(int targetCount, int packageCount, bool isHeartbeat, Func<bool> shouldTrack) : base(shouldTrack)
		{
			TargetCount = targetCount;
			PackageCount = packageCount;
			IsHeartbeat = isHeartbeat;
		}

		public int TargetCount { get; }
		public int PackageCount { get; }
		public bool IsHeartbeat { get; }
	}
}
