/*
 * Models deployment schedules and the target computers recorded under each schedule and package,
 * and reads them from the SQLite deployment database. ScheduleDataManager.Load selects Schedules
 * rows and, on the same connection, fills in each schedule's triggers, packages and target names.
 * CreateTrigger turns each trigger row into a heartbeat or time trigger, and
 * Schedule.GetNextRunTime then combines those triggers. The other lookups each run one query
 * through DeployDb. ScheduleComputerDataManager's Create and counter methods run on a connection
 * the caller passes in, while its OpenAll goes through DeployDb.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using QuabeNix.Authentication;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;
using QuabeNix.Runner;
using QuabeNix.ScheduleTriggers;
using QuabeNix.ZALVOTODeploy.Deployments;
using QuabeNix.ZALVOTODeploy.Packages;

namespace QuabeNix.ZALVOTODeploy
{
	/// <summary>
	/// Wraps the integer key of a Schedules row; ScheduleComputerId below does the same for
	/// ScheduleComputers rows.
	/// </summary>
	[Serializable]
	public sealed class ScheduleId : TypedId
	{
		public ScheduleId(int value) : base(value)
		{
		}
	}

	[Serializable]
	public sealed class ScheduleComputerId : TypedId
	{
		public ScheduleComputerId(int value) : base(value)
		{
		}
	}

	/// <summary>
	/// Keeps the very list passed in rather than a copy, so later changes to that list show through
	/// Items.
	/// </summary>
	public sealed class ScheduleItems<T>
	{
		public ScheduleItems(List<T> items)
		{
			Items = items;
		}

		public List<T> Items { get; }
	}

	/// <summary>
	/// Id is the SchedulePackages row key, not the package's own id; OpenPackage goes to
	/// Package.Open on every call and keeps nothing.
	/// </summary>
	public sealed class SchedulePackage
	{
		public int Id { get; set; }
		public PackageId PackageId { get; set; }
		public Package OpenPackage() => Package.Open(PackageId);
	}

	public sealed class Schedule
	{
		public ScheduleId Id { get; set; }
		public bool IsEnabled { get; set; }
		public Error LastError { get; set; }
		public CredentialsId UserId { get; set; }
		public ScheduleItems<ScheduleTrigger> ScheduleTriggers { get; set; }
		public ScheduleItems<SchedulePackage> Packages { get; set; }
		public List<string> Targets { get; set; }

		// The earliest run of any trigger after from; null for a disabled schedule or one that never runs again.
		public DateTime? GetNextRunTime(DateTime from) => IsEnabled ? ScheduleTriggers.Items.Select(item => item.GetNextRunTime(from)).Min() : null;
	}

	public sealed class ScheduleComputer
	{
		public ScheduleComputerId Id { get; set; }
		public string Name { get; set; }
	}

	public sealed class ScheduleComputerDataManager
	{
		public static ScheduleComputerDataManager Current { get; } = new ScheduleComputerDataManager();

		/// <summary>
		/// Matches on both schedule and package, and ToList reads every row before returning.
		/// </summary>
		public IEnumerable<ScheduleComputer> OpenAll(ScheduleId scheduleId, PackageId packageId) =>
			DeployDb.Rows("select ScheduleComputerId, Name from ScheduleComputers where ScheduleId = @0 and PackageId = @1", scheduleId, packageId)
				.Select(row => new ScheduleComputer { Id = row.Get<ScheduleComputerId>("ScheduleComputerId"), Name = row.Get<string>("Name") }).ToList();

		public ScheduleComputer Create(SqliteConnection db, PackageId packageId, ScheduleId scheduleId, ref TargetHostName hostName)
		{
			db.Insert("ScheduleComputers", "ScheduleId, PackageId, Name", scheduleId, packageId, hostName.ToString());
			// SQLite keeps the last inserted row id per connection, so the id read here belongs to
			// this insert only while nothing else inserts on db in between.
			return new ScheduleComputer { Id = db.GetLastInsertId<ScheduleComputerId>(), Name = hostName.ToString() };
		}

		/// <summary>
		/// The increment happens inside one update statement rather than a separate read and write;
		/// an id with no row changes nothing and raises no error.
		/// </summary>
		public void IncrementSuccessCount(SqliteConnection db, ScheduleComputerId id) => db.Execute("update ScheduleComputers set SuccessCount = SuccessCount + 1 where ScheduleComputerId = @0", id);

		public void IncrementFailCount(SqliteConnection db, ScheduleComputerId id) => db.Execute("update ScheduleComputers set FailCount = FailCount + 1 where ScheduleComputerId = @0", id);
	}

	public interface IScheduleDataManager
	{
		INotifySubscriber<ScheduleId> Deleted { get; }
		INotifySubscriber<ScheduleId> Inserted { get; }
		INotifySubscriber<ScheduleId> Updated { get; }
		List<Schedule> OpenAll();
		Schedule Open(ScheduleId id);
		IEnumerable<ITargetComputer> GetDeploymentComputers(Schedule schedule, bool refresh);
		void SetLastError(ScheduleId id, Error error);
		IEnumerable<Schedule> OpenAllHeartbeat();
		bool GetSendNotify(ScheduleId id);
		string GetSendNotifyType(ScheduleId id);
		bool HasUnfinishedDeployments(ScheduleId id);
		DeploymentId[] GetLastDeploymentIds(ScheduleId id);
	}

	// Whoever changes the schedule rows publishes through the NotifyPublisher<ScheduleId> behind the three events.
	public sealed class ScheduleDataManager : IScheduleDataManager
	{
		public static ScheduleDataManager Current { get; } = new ScheduleDataManager();

		public INotifySubscriber<ScheduleId> Deleted { get; } = new NotifyPublisher<ScheduleId>();
		public INotifySubscriber<ScheduleId> Inserted { get; } = new NotifyPublisher<ScheduleId>();
		public INotifySubscriber<ScheduleId> Updated { get; } = new NotifyPublisher<ScheduleId>();

		/// <summary>
		/// '1 = 1' matches every row, so Load can append its condition with no special case.
		/// </summary>
		public List<Schedule> OpenAll() => Load("1 = 1");

		/// <summary>
		/// A null id returns null without a query, and an id with no row also gives null through
		/// FirstOrDefault.
		/// </summary>
		public Schedule Open(ScheduleId id) => id == null ? null : Load("ScheduleId = @0", id).FirstOrDefault();

		public IEnumerable<Schedule> OpenAllHeartbeat() => Load("ScheduleId in (select ScheduleId from ScheduleTriggers where Type = 'Heartbeat')");

		List<Schedule> Load(string where, params object[] args)
		{
			using (SqliteConnection db = DatabaseManager.Current.Connect())
			{
				// ToList runs inside the using block because Select is lazy; without it, the rows
				// and the nested queries would run after the connection is disposed. Each schedule
				// costs three more queries on this connection.
				return db.QueryRows("select * from Schedules where " + where, args).Select(row =>
				{
					// Read first because the three nested queries below bind it as @0.
					var id = row.Get<ScheduleId>("ScheduleId");
					return new Schedule
					{
						Id = id, IsEnabled = row.Get<bool>("IsEnabled"), LastError = row.Get<Error>("LastError"), UserId = row.Get<CredentialsId>("CredentialsId"),
						ScheduleTriggers = new ScheduleItems<ScheduleTrigger>(db.QueryRows("select * from ScheduleTriggers where ScheduleId = @0", id).Select(CreateTrigger).ToList()),
						Packages = new ScheduleItems<SchedulePackage>(db.QueryRows("select * from SchedulePackages where ScheduleId = @0", id)
							.Select(item => new SchedulePackage { Id = item.Get<int>("SchedulePackageId"), PackageId = item.Get<PackageId>("PackageId") }).ToList()),
						Targets = db.QueryRows("select Name from ScheduleTargets where ScheduleId = @0", id).Select(item => item.Get<string>("Name")).ToList()
					};
				}).ToList();
			}
		}

		// Type 'Heartbeat' with an optional WindowStart/WindowEnd time of day ('HH:mm'); otherwise a time trigger at StartTime, repeating every RepeatMinutes.
		static ScheduleTrigger CreateTrigger(DataRow row)
		{
			// A null or empty column gives null. Other text is parsed with the invariant culture,
			// so '08:30' gives 8 hours 30 minutes, and text that is not a time throws.
			TimeSpan? TimeOfDay(string column) => row.Get<string>(column) is string text && text.Length > 0 ? TimeSpan.Parse(text, CultureInfo.InvariantCulture) : (TimeSpan?) null;
			// Any casing matches, 'heartbeat' included; every other Type, however it is spelled,
			// becomes a time trigger.
			if (string.Equals(row.Get<string>("Type"), "Heartbeat", StringComparison.OrdinalIgnoreCase))
			{
				return new HeartbeatTrigger(TimeOfDay("WindowStart"), TimeOfDay("WindowEnd"));
			}
			// The lifted comparison is false for null, so null, 0 or a negative count means no
			// repeat, while 15 gives a repeat of 00:15:00.
			int? repeat = row.Get<int?>("RepeatMinutes");
			return new TimeTrigger(row.Get<DateTime>("StartTime"), repeat > 0 ? TimeSpan.FromMinutes(repeat.Value) : (TimeSpan?) null);
		}

		/// <summary>
		/// Makes one TargetComputer per stored name, in the order the query returned them, in a new
		/// list on each call.
		/// </summary>
		public IEnumerable<ITargetComputer> GetDeploymentComputers(Schedule schedule, bool refresh) => schedule.Targets.Select(name => new TargetComputer(name)).ToList();

		public void SetLastError(ScheduleId id, Error error) => DeployDb.Execute("update Schedules set LastError = @1 where ScheduleId = @0", id, error);

		/// <summary>
		/// A null id answers false without running a query.
		/// </summary>
		public bool GetSendNotify(ScheduleId id) => id != null && DeployDb.Value<bool>("select SendNotify from Schedules where ScheduleId = @0", id);

		/// <summary>
		/// A null result, such as a NULL column, becomes an empty string.
		/// </summary>
		public string GetSendNotifyType(ScheduleId id) => DeployDb.Value<string>("select SendNotifyType from Schedules where ScheduleId = @0", id) ?? "";

		/// <summary>
		/// Counts rows whose Status sorts below DeploymentStatus.Successful; a single such row
		/// makes the answer true.
		/// </summary>
		public bool HasUnfinishedDeployments(ScheduleId id) =>
			DeployDb.Value<int>("select count(*) from Deployments where ScheduleId = @0 and Status < @1", id, DeploymentStatus.Successful) > 0;

		// The latest deployment of each of the schedule's packages.
		public DeploymentId[] GetLastDeploymentIds(ScheduleId id) => DeployDb.Rows("select max(DeploymentId) as DeploymentId from Deployments where ScheduleId = @0 group by PackageId", id)
			.Select(row => row.Get<DeploymentId>("DeploymentId")).ToArray();

		// The deployment's own offline setting, else its schedule's; null when neither has one.
		public OfflineStatus GetActualOfflineStatus(Deployment deployment)
		{
			// coalesce uses the deployment's OfflineStatusId when it is not null and only then
			// falls back to the schedule's: ids 4 and 7 give row 4, while null and 7 give row 7.
			DataRow row = DeployDb.Rows("select * from OfflineStatus where OfflineStatusId = coalesce(@0, (select OfflineStatusId from Schedules where ScheduleId = @1))",
				deployment.OfflineStatusId, deployment.ScheduleId).FirstOrDefault();
			return row == null ? null : new OfflineStatus { UsePing = row.Get<bool>("UsePing"), TryWol = row.Get<bool>("TryWol"), Retry = row.Get<bool>("Retry") };
		}

		// Minutes in Schedules.DeploymentTimeout; MaxValue when there is none.
		public TimeSpan GetDeploymentTimeout(ScheduleId id)
		{
			// A null id skips the query and counts as no timeout. A value of 90 gives 1 hour 30
			// minutes, and 0 or a negative value gives MaxValue.
			int minutes = id == null ? 0 : DeployDb.Value<int>("select DeploymentTimeout from Schedules where ScheduleId = @0", id);
			return minutes > 0 ? TimeSpan.FromMinutes(minutes) : TimeSpan.MaxValue;
		}
	}
}
