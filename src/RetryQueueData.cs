/*
 * Keeps a retry queue of packages to deploy again to computers that were offline.
 * RetryQueueComputers holds one row per computer name, and RetryQueuePackages one row per computer
 * and package. Enqueue adds entries when a deployment's offline status asks for retries. TryNow
 * stores a copy of the computer's last deployment of the package as a queued deployment for that
 * computer only, then drops the entry. RemoveExpiredPackages ages entries out and then drops
 * computers with nothing left. IsRunning marks entries in progress, and UpdateIsRunning and the
 * instance Enqueue clear it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;
using QuabeNix.Runner;
using QuabeNix.ZALVOTODeploy.Deployments;
using QuabeNix.ZALVOTODeploy.Packages;

namespace QuabeNix.ZALVOTODeploy
{
	public sealed class RetryQueuePackageId : TypedId
	{
		public RetryQueuePackageId(int value) : base(value)
		{
		}
	}

	public sealed class RetryQueueComputerId : TypedId
	{
		public RetryQueueComputerId(int value) : base(value)
		{
		}
	}

	// A computer with packages waiting for it to come back online.
	public sealed class RetryQueueComputer
	{
		public RetryQueueComputerId Id { get; private set; }
		public string Name { get; private set; }
		/// <summary>
		/// "pc1.corp.local" gives "pc1"; a name without dots is returned whole.
		/// </summary>
		public string ShortName => Name.Split('.')[0];
		public DateTime LastTry { get; set; }
		/// <summary>
		/// Queries the database on every read.
		/// </summary>
		public bool IsAlreadyRunning => DeployDb.Value<int>("select count(*) from RetryQueuePackages where RetryQueueComputerId = @0 and IsRunning", Id) > 0;

		/// <summary>
		/// Matches the host name's string form, which is what Enqueue stores.
		/// </summary>
		public static RetryQueueComputer Open(TargetHostName hostName) => Read("Name = @0", hostName.ToString()).FirstOrDefault();

		public static RetryQueueComputer Open(RetryQueueComputerId id) => Read("RetryQueueComputerId = @0", id).FirstOrDefault();

		/// <summary>
		/// Only computers that still have at least one queued package.
		/// </summary>
		public static IEnumerable<RetryQueueComputer> GetRetryComputers() => Read("RetryQueueComputerId in (select RetryQueueComputerId from RetryQueuePackages)");

		static List<RetryQueueComputer> Read(string where, params object[] args) => DeployDb.Rows("select * from RetryQueueComputers where " + where, args)
			.Select(row => new RetryQueueComputer { Id = row.Get<RetryQueueComputerId>("RetryQueueComputerId"), Name = row.Get<string>("Name"), LastTry = row.Get<DateTime>("LastTry") })
			.ToList();

		// The latest deployment of the package that had this computer among its targets.
		public static Deployment GetLastDeployment(PackageId packageId, string name) => DeploymentDataManager.Current.Open(DeployDb.Value<DeploymentId>(
			"select max(c.DeploymentId) from DeploymentComputers c join Deployments d on d.DeploymentId = c.DeploymentId where d.PackageId = @0 and (c.Name = @1 or c.HostName = @1)",
			packageId, name));

		/// <summary>
		/// Writes only LastTry.
		/// </summary>
		public void Save() => DeployDb.Execute("update RetryQueueComputers set LastTry = @1 where RetryQueueComputerId = @0", Id, LastTry);
	}

	public sealed class RetryQueueComputerDataManager
	{
		public static RetryQueueComputerDataManager Current { get; } = new RetryQueueComputerDataManager();

		/// <summary>
		/// False when the computer row is missing or no deployment of the package reached it.
		/// </summary>
		public bool HasDeployment(PackageId packageId, RetryQueueComputerId id) =>
			RetryQueueComputer.Open(id) is RetryQueueComputer computer && RetryQueueComputer.GetLastDeployment(packageId, computer.Name) != null;
	}

	// A package to deploy again to a computer that was offline; it expires after DeploymentSettings.RetryQueueDays.
	public sealed class RetryQueuePackage
	{
		public RetryQueuePackageId Id { get; private set; }
		public RetryQueueComputerId RetryQueueComputerId { get; private set; }
		public PackageId PackageId { get; private set; }
		public DateTime Created { get; private set; }
		public bool IsRunning { get; set; }

		static List<RetryQueuePackage> Read(string where, params object[] args) => DeployDb.Rows("select * from RetryQueuePackages where " + where, args)
			.Select(row => new RetryQueuePackage
			{
				Id = row.Get<RetryQueuePackageId>("RetryQueuePackageId"), RetryQueueComputerId = row.Get<RetryQueueComputerId>("RetryQueueComputerId"),
				PackageId = row.Get<PackageId>("PackageId"), Created = row.Get<DateTime>("Created"), IsRunning = row.Get<bool>("IsRunning")
			}).ToList();

		const string ByComputerName = "RetryQueueComputerId in (select RetryQueueComputerId from RetryQueueComputers where Name = @1)";

		public static IEnumerable<RetryQueuePackage> Get(PackageId packageId, TargetHostName hostName) => Read("PackageId = @0 and " + ByComputerName, packageId, hostName.ToString());

		public static IEnumerable<RetryQueuePackage> OpenAll(RetryQueueComputerId id) => Read("RetryQueueComputerId = @0", id);

		/// <summary>
		/// "1 = 1" matches every row, since Read always appends a where clause.
		/// </summary>
		public static IEnumerable<RetryQueuePackageId> GetAllIds() => Read("1 = 1").Select(item => item.Id).ToList();

		public static void UpdateIsRunning(PackageId packageId, TargetHostName hostName) =>
			DeployDb.Execute("update RetryQueuePackages set IsRunning = 0 where PackageId = @0 and " + ByComputerName, packageId, hostName.ToString());

		/// <summary>
		/// Issues one update per id.
		/// </summary>
		public static void UpdateIsRunning(IEnumerable<RetryQueuePackageId> ids) => ids.ForEach(id => DeployDb.Execute("update RetryQueuePackages set IsRunning = 0 where RetryQueuePackageId = @0", id));

		// Queues the package for the computer when the deployment's offline setting asks for retries; once per computer and package.
		public static void Enqueue(Deployment deployment, TargetHostName hostName, PackageId packageId)
		{
			// Nothing is queued for a null package, a missing offline status, or a Retry that is
			// null or false.
			if (packageId == null || ScheduleDataManager.Current.GetActualOfflineStatus(deployment)?.Retry != true)
			{
				return;
			}
			using (SqliteConnection db = DatabaseManager.Current.Connect())
			using (ISqliteTransaction transaction = db.BeginTransaction())
			{
				// An insert ignored by a constraint leaves the existing row in place; the id is
				// then read back by name either way, so this works for new and known computers
				// alike.
				db.Execute("insert or ignore into RetryQueueComputers (Name) values (@0)", hostName.ToString());
				var computerId = db.QueryValue<RetryQueueComputerId>("select RetryQueueComputerId from RetryQueueComputers where Name = @0", hostName.ToString());
				// The count check keeps a single entry per computer and package, and it commits
				// together with the insert.
				if (db.QueryValue<int>("select count(*) from RetryQueuePackages where RetryQueueComputerId = @0 and PackageId = @1", computerId, packageId) == 0)
				{
					db.Insert("RetryQueuePackages", "RetryQueueComputerId, PackageId, Created", computerId, packageId, DateTime.Now);
				}
				transaction.Commit();
			}
		}

		public static void RemoveExpiredPackages()
		{
			// With RetryQueueDays 7, entries created more than seven days before now are deleted.
			DeployDb.Execute("delete from RetryQueuePackages where Created < @0", DateTime.Now.AddDays(-DeploymentSettings.Current.RetryQueueDays));
			// Runs second, so computers emptied by the first delete are removed too.
			DeployDb.Execute("delete from RetryQueueComputers where RetryQueueComputerId not in (select RetryQueueComputerId from RetryQueuePackages)");
		}

		// Back in the queue for the next pass.
		public void Enqueue()
		{
			// Saves only the IsRunning column.
			IsRunning = false;
			Save();
		}

		// The computer answered: deploys the package to it again like its last deployment did, and leaves the queue.
		public void TryNow()
		{
			RetryQueueComputer computer = RetryQueueComputer.Open(RetryQueueComputerId);
			Deployment deployment = computer == null ? null : RetryQueueComputer.GetLastDeployment(PackageId, computer.Name);
			if (deployment != null)
			{
				// The last deployment's settings are reused with Id cleared, status Queued,
				// Created set to now and the targets cut to this one computer, whose Name also
				// serves as its HostName.
				deployment.Id = null;
				deployment.Status = DeploymentStatus.Queued;
				deployment.Created = DateTime.Now;
				deployment.Targets = new List<DeploymentComputer> { new DeploymentComputer { Name = computer.Name, HostName = computer.Name } };
				DeploymentDataManager.Current.Save(deployment);
			}
			// Runs whether or not a deployment was found, so an entry without a computer or a last
			// deployment still leaves the queue.
			RetryQueuePackageDataManager.Current.Delete(Id);
		}

		/// <summary>
		/// Writes only IsRunning.
		/// </summary>
		public void Save() => DeployDb.Execute("update RetryQueuePackages set IsRunning = @1 where RetryQueuePackageId = @0", Id, IsRunning);
	}

	public sealed class RetryQueuePackageDataManager
	{
		public static RetryQueuePackageDataManager Current { get; } = new RetryQueuePackageDataManager();

		public void Delete(RetryQueuePackageId id) => DeployDb.Execute("delete from RetryQueuePackages where RetryQueuePackageId = @0", id);
	}

	public sealed class RetryQueueComputerMissingDeploymentException : Exception
	{
		/// <summary>
		/// A null package leaves the package name empty in the message.
		/// </summary>
		public RetryQueueComputerMissingDeploymentException(Package package, string computerName)
			: base($"No deployment of package {package?.Name} to {computerName} to retry")
		{
		}
	}

	public sealed class RetryQueueMissingComputerException : Exception
	{
		public RetryQueueMissingComputerException(RetryQueueComputerId id) : base($"Retry computer {id} does not exist")
		{
		}
	}

	public sealed class RetryQueueMissingPackageException : Exception
	{
		public RetryQueueMissingPackageException(PackageId id) : base($"Package {id} of a retry does not exist")
		{
		}
	}

	public sealed class RetryQueueMissingPackageIdException : Exception
	{
		public RetryQueueMissingPackageIdException(RetryQueuePackageId id) : base($"Retry package {id} has no package")
		{
		}
	}
}
