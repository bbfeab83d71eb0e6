/*
 * Stores deployments and their target computers in the deploy database and moves them through
 * their statuses. DeploymentDataManager builds a deployment from a package and computer names. It
 * saves the deployment with its computers in one transaction, then publishes the new id to
 * Inserted subscribers. Later it claims queued deployments as running, finishes or aborts them
 * with guarded updates that leave finished rows alone, and deletes old ones.
 * DeploymentComputerDataManager reads a deployment's computers and keeps operating system counts,
 * and DeploymentComputerStepDataManager deletes step output files that no row names.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using QuabeNix.Authentication;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;
using QuabeNix.Runner;
using QuabeNix.ZALVOTODeploy.Deployments;
using QuabeNix.ZALVOTODeploy.Integration;
using QuabeNix.ZALVOTODeploy.Packages;

namespace QuabeNix.ZALVOTODeploy
{
	public interface IDeploymentDataManager
	{
		INotifySubscriber<DeploymentId> Inserted { get; }
		IEnumerable<DeploymentId> GetIdsByStatus(DeploymentStatus status);
		Deployment Open(DeploymentId id);
		void Abort(DeploymentId id);
		bool SetDeploymentAsRunning(DeploymentId id);
		DeploymentStatus GetStatus(DeploymentId id);
		bool Exists(DeploymentId id);
		void SaveFinished(SqliteConnection db, Deployment deployment);
		void SaveRunning(SqliteConnection db, Deployment deployment);
		bool GetSendNotify(DeploymentId id);
		void AbortUnfinishedDeployments();
		void Cleanup(int days);
		Deployment Create(Schedule schedule, PackageId packageId, IEnumerable<ITargetComputer> computers);
		void Save(Deployment deployment);
	}

	public sealed class DeploymentDataManager : IDeploymentDataManager
	{
		/// <summary>
		/// The column list for the insert in Save; its order must match the order of the values
		/// Save passes.
		/// </summary>
		const string Columns = "PackageId, PackageDefinitionId, PackageName, PackagePath, ScheduleId, CredentialsId, Status, Created, ScanAfterDeployment, " +
			"InventoryScanProfileId, CopyMode, IgnoreTargetFilters, UseZALVOTOInventoryUser, SendNotify, OfflineStatusId";
		// Computers that have not reached Successful, Failed or Aborted.
		const string Unfinished = "Status < 5";
		/// <summary>
		/// Receives the new deployment's id only after Save commits.
		/// </summary>
		readonly NotifyPublisher<DeploymentId> _inserted = new NotifyPublisher<DeploymentId>();

		public static DeploymentDataManager Current { get; } = new DeploymentDataManager();

		public INotifySubscriber<DeploymentId> Inserted => _inserted;

		/// <summary>
		/// Returns ids in ascending order as a list, so the query has already run when the caller
		/// enumerates.
		/// </summary>
		public IEnumerable<DeploymentId> GetIdsByStatus(DeploymentStatus status) =>
			DeployDb.Rows("select DeploymentId from Deployments where Status = @0 order by DeploymentId", status).Select(row => row.Get<DeploymentId>("DeploymentId")).ToList();

		public Deployment Open(DeploymentId id)
		{
			// Returns null when the id has no row.
			DataRow row = DeployDb.Rows("select * from Deployments where DeploymentId = @0", id).FirstOrDefault();
			if (row == null)
			{
				return null;
			}
			var packageId = row.Get<PackageId>("PackageId");
			// A row given without the package's details takes them from the package as it is now.
			Package package = row.IsNull("PackageDefinitionId") || row.IsNull("PackageName") ? Package.Open(packageId) : null;
			// Computers are read through OpenByDeployment in id order. If Package.Open also
			// returns null, the name, path and definition id missing from the row stay null.
			return new Deployment
			{
				Id = id, PackageId = packageId, PackageName = row.Get<string>("PackageName") ?? package?.Name, PackagePath = row.Get<string>("PackagePath") ?? package?.Path,
				PackageDefinitionId = row.Get<PackageDefinitionId>("PackageDefinitionId") ?? package?.Definition?.Id,
				ScheduleId = row.Get<ScheduleId>("ScheduleId"), UserId = row.Get<CredentialsId>("CredentialsId"), Status = row.Get<DeploymentStatus>("Status"),
				Created = row.Get<DateTime>("Created"), ScanAfterDeployment = row.Get<bool?>("ScanAfterDeployment"), InventoryScanProfileId = row.Get<InventoryScanProfileId>("InventoryScanProfileId"),
				CopyMode = row.Get<CopyMode>("CopyMode"), IgnoreTargetFilters = row.Get<bool>("IgnoreTargetFilters"),
				UseZALVOTOInventoryUser = row.Get<bool>("UseZALVOTOInventoryUser"), SendNotify = row.Get<bool>("SendNotify"),
				OfflineStatusId = row.Get<int?>("OfflineStatusId"), Targets = DeploymentComputerDataManager.Current.OpenByDeployment(id).ToList()
			};
		}

		/// <summary>
		/// Builds an unsaved deployment whose Id stays unset until Save. Names are deduplicated
		/// without case, keeping the first spelling, and each name becomes both Name and HostName;
		/// for example, PC1, pc1 and PC2 give the targets PC1 and PC2. A null schedule leaves
		/// ScheduleId and UserId null. Throws when the package does not exist.
		/// </summary>
		public Deployment Create(Schedule schedule, PackageId packageId, IEnumerable<ITargetComputer> computers)
		{
			Package package = Package.Open(packageId) ?? throw new InvalidOperationException($"Package {packageId} does not exist");
			return new Deployment
			{
				PackageId = package.Id, PackageDefinitionId = package.Definition?.Id, PackageName = package.Name, PackagePath = package.Path,
				ScheduleId = schedule?.Id, UserId = schedule?.UserId,
				Targets = computers.Select(item => item.Name).Distinct(StringComparer.OrdinalIgnoreCase).Select(name => new DeploymentComputer { Name = name, HostName = name }).ToList()
			};
		}

		/// <summary>
		/// Inserts the deployment first, then each computer under the deployment's new id, writing
		/// every new row id back into the objects. All of this runs in one transaction, and
		/// subscribers are told only after the commit, so the rows are there when they open them. A
		/// null HostName is stored as the Name.
		/// </summary>
		public void Save(Deployment deployment)
		{
			using (SqliteConnection db = DatabaseManager.Current.Connect())
			using (ISqliteTransaction transaction = db.BeginTransaction())
			{
				db.Insert("Deployments", Columns, deployment.PackageId, deployment.PackageDefinitionId, deployment.PackageName, deployment.PackagePath,
					deployment.ScheduleId, deployment.UserId, deployment.Status, deployment.Created, deployment.ScanAfterDeployment, deployment.InventoryScanProfileId,
					deployment.CopyMode, deployment.IgnoreTargetFilters, deployment.UseZALVOTOInventoryUser, deployment.SendNotify, deployment.OfflineStatusId);
				deployment.Id = db.GetLastInsertId<DeploymentId>();
				foreach (DeploymentComputer computer in deployment.Targets)
				{
					db.Insert("DeploymentComputers", "DeploymentId, Name, HostName, Status, StartStepId, Prioritized", deployment.Id, computer.Name,
						computer.HostName ?? computer.Name, computer.Status, computer.StartStep, computer.Prioritized);
					computer.Id = db.GetLastInsertId<DeploymentComputerId>();
				}
				transaction.Commit();
			}
			_inserted.Publish(deployment.Id);
		}

		/// <summary>
		/// Moves a deployment from Queued to Running and stamps Started. Because of the status
		/// guard this works as a claim: if two callers race, only the first gets true, and a
		/// deployment that is not Queued always returns false.
		/// </summary>
		public bool SetDeploymentAsRunning(DeploymentId id) => DeployDb.Execute("update Deployments set Status = @1, Started = @2 where DeploymentId = @0 and Status = @3",
			id, DeploymentStatus.Running, DateTime.Now, DeploymentStatus.Queued) > 0;

		public DeploymentStatus GetStatus(DeploymentId id) => DeployDb.Value<DeploymentStatus>("select Status from Deployments where DeploymentId = @0", id);

		public bool Exists(DeploymentId id) => DeployDb.Value<int>("select count(*) from Deployments where DeploymentId = @0", id) > 0;

		public bool GetSendNotify(DeploymentId id) => DeployDb.Value<bool>("select SendNotify from Deployments where DeploymentId = @0", id);

		/// <summary>
		/// Does the same Queued to Running step as SetDeploymentAsRunning, but on the caller's
		/// connection and without setting Started, so it can be part of the caller's transaction.
		/// </summary>
		public void SaveRunning(SqliteConnection db, Deployment deployment) =>
			db.Execute("update Deployments set Status = @1 where DeploymentId = @0 and Status = @2", deployment.Id, DeploymentStatus.Running, DeploymentStatus.Queued);

		/// <summary>
		/// Reads Status back after Finish so the object holds the status the SQL chose. If the row
		/// was already finished, Finish changes nothing and the stored status is read back
		/// unchanged.
		/// </summary>
		public void SaveFinished(SqliteConnection db, Deployment deployment)
		{
			Finish(db, deployment.Id);
			deployment.Status = db.QueryValue<DeploymentStatus>("select Status from Deployments where DeploymentId = @0", deployment.Id);
		}

		// An aborting deployment ends Aborted; otherwise Failed if a computer failed, Aborted if one was aborted, else Successful.
		static void Finish(SqliteConnection db, DeploymentId id)
		{
			// A shared prefix for the EXISTS tests below; each use appends a computer status and
			// the closing parenthesis.
			string anyComputerWithStatus = "exists (select 1 from DeploymentComputers c where c.DeploymentId = Deployments.DeploymentId and c.Status = ";
			// The cases are tried in order. A Running deployment with one Successful, one Failed
			// and one Aborted computer ends Failed, because the Failed test comes before the
			// Aborted one. A deployment with only Successful computers, or with none, ends
			// Successful. The guard Status < Successful touches only Queued, Running and Aborting
			// rows, so a finished deployment keeps its status and Ended.
			db.Execute($@"update Deployments set Ended = @1, Status = case when Status = {(int) DeploymentStatus.Aborting} then {(int) DeploymentStatus.Aborted}
				when {anyComputerWithStatus}{(int) DeploymentComputerStatus.Failed}) then {(int) DeploymentStatus.Failed}
				when {anyComputerWithStatus}{(int) DeploymentComputerStatus.Aborted}) then {(int) DeploymentStatus.Aborted} else {(int) DeploymentStatus.Successful} end
				where DeploymentId = @0 and Status < {(int) DeploymentStatus.Successful}", id, DateTime.Now);
		}

		/// <summary>
		/// Aborts every unfinished computer and the deployment together in one transaction, so the
		/// deployment ends Aborted whatever its computers did. Finished computers and a finished
		/// deployment keep their status and end time.
		/// </summary>
		public void Abort(DeploymentId id)
		{
			using (SqliteConnection db = DatabaseManager.Current.Connect())
			using (ISqliteTransaction transaction = db.BeginTransaction())
			{
				db.Execute($"update DeploymentComputers set Status = @1, Ended = @2 where DeploymentId = @0 and {Unfinished}", id, DeploymentComputerStatus.Aborted, DateTime.Now);
				db.Execute("update Deployments set Status = @1, Ended = @2 where DeploymentId = @0 and Status < @3", id, DeploymentStatus.Aborted, DateTime.Now, DeploymentStatus.Successful);
				transaction.Commit();
			}
		}

		// Aborts the given computers; the deployment ends once none of its computers is left unfinished.
		public void Abort(DeploymentId id, IEnumerable<DeploymentComputerId> computerIds)
		{
			using (SqliteConnection db = DatabaseManager.Current.Connect())
			using (ISqliteTransaction transaction = db.BeginTransaction())
			{
				foreach (DeploymentComputerId computerId in computerIds)
				{
					db.Execute($"update DeploymentComputers set Status = @1, Ended = @2 where DeploymentComputerId = @0 and {Unfinished}", computerId, DeploymentComputerStatus.Aborted, DateTime.Now);
				}
				// Counts inside the same transaction, so it sees the aborts just made. For
				// example, with two Successful computers and a third aborted here, the count is 0
				// and Finish sets the deployment Aborted.
				if (db.QueryValue<int>($"select count(*) from DeploymentComputers where DeploymentId = @0 and {Unfinished}", id) == 0)
				{
					Finish(db, id);
				}
				transaction.Commit();
			}
		}

		/// <summary>
		/// Aborts every Running or Aborting deployment, each in its own connection and transaction;
		/// Queued ones stay queued.
		/// </summary>
		public void AbortUnfinishedDeployments() => GetIdsByStatus(DeploymentStatus.Running).Concat(GetIdsByStatus(DeploymentStatus.Aborting)).ForEach(Abort);

		// Deletes deployments created more than the given days ago, with their computers, steps and nested packages; running ones stay.
		public void Cleanup(int days)
		{
			// Selects old deployments that are finished or queued. Each delete runs this subquery
			// again, so Deployments must be deleted last; otherwise the earlier deletes would find
			// no ids and leave child rows behind. Created is compared as text, which sorts
			// correctly in the yyyy-MM-dd HH:mm:ss form.
			string old = $"select DeploymentId from Deployments where Created < @0 and Status not in ({(int) DeploymentStatus.Running}, {(int) DeploymentStatus.Aborting})";
			using (SqliteConnection db = DatabaseManager.Current.Connect())
			using (ISqliteTransaction transaction = db.BeginTransaction())
			{
				// With days = 30, anything created in the last 30 days is kept.
				DateTime before = DateTime.Now.AddDays(-days);
				// Output files of deleted steps stay on disk until CleanupOutputFiles finds that
				// no row names them.
				db.Execute($"delete from DeploymentComputerSteps where DeploymentComputerId in (select DeploymentComputerId from DeploymentComputers where DeploymentId in ({old}))", before);
				db.Execute($"delete from DeploymentComputers where DeploymentId in ({old})", before);
				db.Execute($"delete from DeploymentNestedPackages where DeploymentId in ({old})", before);
				db.Execute($"delete from Deployments where DeploymentId in ({old})", before);
				transaction.Commit();
			}
		}

		/// <summary>
		/// Returns one row per status present; statuses the deployment lacks count as zero in
		/// DeploymentComputerCounts.
		/// </summary>
		public DeploymentComputerCounts GetComputerCounts(DeploymentId id) => new DeploymentComputerCounts(id,
			DeployDb.Rows("select Status, count(*) as Count from DeploymentComputers where DeploymentId = @0 group by Status", id)
				.Select(row => (row.Get<DeploymentComputerStatus>("Status"), row.Get<int>("Count"))));

		/// <summary>
		/// Looks up by the definition id stored on the deployment, not by the package's current
		/// definition.
		/// </summary>
		public RunAsUser? GetActualRunAsUser(Deployment deployment) => PackageDefinitionDataManager.Current.GetRunAs(deployment.PackageDefinitionId);
	}

	public interface IDeploymentComputerDataManager
	{
		IEnumerable<DeploymentComputer> OpenByDeployment(DeploymentId id);
		void PublishAllUpdated(IEnumerable<DeploymentComputerId> ids);
		IEnumerable<DataRow> GetOsStats();
	}

	public sealed class DeploymentComputerDataManager : IDeploymentComputerDataManager
	{
		readonly NotifyPublisher<DeploymentComputerId> _updated = new NotifyPublisher<DeploymentComputerId>();

		public static DeploymentComputerDataManager Current { get; } = new DeploymentComputerDataManager();

		public event EventHandler<(List<DeploymentComputerId>, DateTime)> Prioritized;

		public INotifySubscriber<DeploymentComputerId> Updated => _updated;

		/// <summary>
		/// Returns computers in id order, the order Save inserted them; a null HostName falls back
		/// to Name.
		/// </summary>
		public IEnumerable<DeploymentComputer> OpenByDeployment(DeploymentId id) =>
			DeployDb.Rows("select * from DeploymentComputers where DeploymentId = @0 order by DeploymentComputerId", id).Select(row => new DeploymentComputer
			{
				Id = row.Get<DeploymentComputerId>("DeploymentComputerId"), Name = row.Get<string>("Name"),
				HostName = row.Get<string>("HostName") ?? row.Get<string>("Name"), Status = row.Get<DeploymentComputerStatus>("Status"),
				StartStep = row.Get<PackageStepId>("StartStepId"), Prioritized = row.Get<DateTime?>("Prioritized")
			}).ToList();

		/// <summary>
		/// Publishes each id separately to Updated subscribers.
		/// </summary>
		public void PublishAllUpdated(IEnumerable<DeploymentComputerId> ids) => ids.ForEach(_updated.Publish);

		/// <summary>
		/// True for Successful, Failed or Aborted, the statuses from Successful up; false for an
		/// unknown id.
		/// </summary>
		public bool GetIsFinished(DeploymentComputerId id) =>
			DeployDb.Value<int>("select count(*) from DeploymentComputers where DeploymentComputerId = @0 and Status >= @1", id, DeploymentComputerStatus.Successful) > 0;

		// Architecture and type are kept as numbers: the bits of "64-bit", the platform of "Unix".
		public void UpdateOsStats(IOperatingSystemInfo info)
		{
			if (info == null)
			{
				return;
			}
			// Only leading digits count: "64-bit" gives 64, while "x86" or a null architecture
			// gives 0.
			int architecture = int.TryParse(new string((info.Architecture ?? "").TakeWhile(char.IsDigit).ToArray()), out int bits) ? bits : 0;
			// Matches PlatformID names without case, so "unix" and "Unix" both give
			// PlatformID.Unix; a name that does not parse gives 0.
			int type = Enum.TryParse(info.Type, true, out PlatformID platform) ? (int) platform : 0;
			using (SqliteConnection db = DatabaseManager.Current.Connect())
			{
				// The first time a combination appears, this inserts a zero-count row, and the
				// UNIQUE key makes later inserts skip it; the update then adds one, so a first
				// sighting ends with Count 1. A null Version is stored as an empty string so that
				// both the key and the update's equality match it.
				db.Execute("insert or ignore into OsStats (Version, Architecture, Type) values (@0, @1, @2)", info.Version ?? "", architecture, type);
				db.Execute("update OsStats set Count = Count + 1 where Version = @0 and Architecture = @1 and Type = @2", info.Version ?? "", architecture, type);
			}
		}

		public IEnumerable<DataRow> GetOsStats() => DeployDb.Rows("select Version, Architecture, Type, Count from OsStats");
	}

	public interface IDeploymentComputerStepDataManager
	{
		void CleanupOutputFiles();
	}

	public sealed class DeploymentComputerStepDataManager : IDeploymentComputerStepDataManager
	{
		// Deletes the output files that no step row names any more.
		public void CleanupOutputFiles()
		{
			var folder = new DirectoryInfo(StepOutputFile.Folder);
			if (!folder.Exists)
			{
				return;
			}
			// Names are compared without case; a file is kept only if a step row stores exactly
			// its file name, which is the form StepOutputFile writes.
			var used = new HashSet<string>(DeployDb.Rows("select OutputFile from DeploymentComputerSteps where OutputFile is not null")
				.Select(row => row.Get<string>("OutputFile")), StringComparer.OrdinalIgnoreCase);
			folder.GetFiles().Where(file => !used.Contains(file.Name)).ForEach(file => file.TryDelete());
		}
	}
}
