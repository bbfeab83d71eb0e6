/*
 * Defines the in-memory shapes of a deployment and its target computers, the status enums whose
 * numbers are stored in the database, a per-status count of a deployment's computers with value
 * equality, and the file that holds a step's output. The data managers' Save and Open map these
 * objects to and from the Deployments and DeploymentComputers rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuabeNix.Authentication;
using QuabeNix.Data;
using QuabeNix.ZALVOTODeploy.Integration;
using QuabeNix.ZALVOTODeploy.Packages;

namespace QuabeNix.ZALVOTODeploy.Deployments
{
	/// <summary>
	/// The order matters: the data code treats any status below Successful as unfinished and every
	/// value from Successful up as final.
	/// </summary>
	public enum DeploymentStatus
	{
		Queued = 1,
		Running = 2,
		Aborting = 3,
		Successful = 4,
		Failed = 5,
		Aborted = 6
	}

	// The numbers are shared with the runner's RunnerStage.
	public enum DeploymentComputerStatus
	{
		/// <summary>
		/// Each alias shares a number with the name before it, so the two compare equal and store
		/// the same value. Code that tests for below Successful (5) treats 1 to 4 as unfinished.
		/// </summary>
		Queued = 1,
		ReadyToRun = Queued,
		BlockedByScheduler = 2,
		Waking = 3,
		SendingWakeOnLan = Waking,
		InProgress = 4,
		Successful = 5,
		Failed = 6,
		Aborted = 7
	}

	public sealed class Deployment
	{
		public DeploymentId Id { get; set; }
		public PackageId PackageId { get; set; }
		public PackageDefinitionId PackageDefinitionId { get; set; }
		public string PackageName { get; set; }
		public string PackagePath { get; set; }
		public ScheduleId ScheduleId { get; set; }
		public CredentialsId UserId { get; set; }
		/// <summary>
		/// A new deployment starts Queued and is stamped with local time when constructed; Save
		/// stores both as given.
		/// </summary>
		public DeploymentStatus Status { get; set; } = DeploymentStatus.Queued;
		public DateTime Created { get; set; } = DateTime.Now;
		public bool? ScanAfterDeployment { get; set; }
		public InventoryScanProfileId InventoryScanProfileId { get; set; }
		public CopyMode CopyMode { get; set; }
		public bool IgnoreTargetFilters { get; set; }
		public bool UseZALVOTOInventoryUser { get; set; }
		public bool SendNotify { get; set; }
		public int? OfflineStatusId { get; set; }
		/// <summary>
		/// Open fills this list from the database, and Save inserts one row per entry.
		/// </summary>
		public List<DeploymentComputer> Targets { get; set; } = new List<DeploymentComputer>();
	}

	public sealed class DeploymentComputer
	{
		public DeploymentComputerId Id { get; set; }
		public string Name { get; set; }
		public string HostName { get; set; }
		public DeploymentComputerStatus Status { get; set; } = DeploymentComputerStatus.Queued;
		public PackageStepId StartStep { get; set; }
		public DateTime? Prioritized { get; set; }
		/// <summary>
		/// Also true for ReadyToRun, which shares Queued's number.
		/// </summary>
		public bool IsQueued => Status == DeploymentComputerStatus.Queued;
	}

	public sealed class DeploymentComputerCounts
	{
		/// <summary>
		/// Indexed by status number with slot 0 unused, so a length of 8 covers statuses 1 to 7.
		/// </summary>
		readonly int[] _counts = new int[8];

		public DeploymentComputerCounts(DeploymentId deploymentId, IEnumerable<(DeploymentComputerStatus Status, int Count)> counts)
		{
			DeploymentId = deploymentId;
			// Out-of-range statuses are dropped and repeated ones add up. For example,
			// (Successful, 3) and (Failed, 1) set slots 5 and 6 to 3 and 1.
			foreach (var item in counts.Where(item => (int) item.Status > 0 && (int) item.Status < _counts.Length))
			{
				_counts[(int) item.Status] += item.Count;
			}
		}

		public DeploymentId DeploymentId { get; }

		/// <summary>
		/// Equal only for the same deployment with the same count in every slot.
		/// </summary>
		public override bool Equals(object obj) => obj is DeploymentComputerCounts other && other.DeploymentId == DeploymentId && other._counts.SequenceEqual(_counts);
		/// <summary>
		/// Folds the eight counts into the deployment id's hash, multiplying by 31 at each step.
		/// </summary>
		public override int GetHashCode() => _counts.Aggregate(DeploymentId?.GetHashCode() ?? 0, (hash, count) => hash * 31 + count);
		public static bool operator ==(DeploymentComputerCounts left, DeploymentComputerCounts right) => Equals(left, right);
		public static bool operator !=(DeploymentComputerCounts left, DeploymentComputerCounts right) => !Equals(left, right);
	}

	public sealed class DeploymentThreadLockedUpException : Exception
	{
		public DeploymentThreadLockedUpException() : base("The deployment thread ran past its time limit and was aborted")
		{
		}
	}

	// A step's output, kept in a file of the Output folder beside the database; the row stores the file name.
	public sealed class StepOutputFile
	{
		/// <summary>
		/// A shared instance with no file name, so IsEmpty is true for it.
		/// </summary>
		public static readonly StepOutputFile Empty = new StepOutputFile();

		StepOutputFile()
		{
		}

		public StepOutputFile(DeploymentComputerId computerId, string output)
		{
			// The name is the computer id, a hyphen and a 32-digit hex GUID, so repeated outputs
			// for one computer go to separate files.
			FileName = $"{computerId}-{Guid.NewGuid():N}.txt";
			// Creates the Output folder if needed before writing.
			Directory.CreateDirectory(Folder);
			File.WriteAllText(Path.Combine(Folder, FileName), output);
		}

		/// <summary>
		/// DatabaseManager.Current must be a SqliteDatabaseManager, or the cast throws.
		/// </summary>
		public static string Folder => Path.Combine(((SqliteDatabaseManager) DatabaseManager.Current).ConnectionString.DatabaseFile.DirectoryName, "Output");
		public string FileName { get; }
		public bool IsEmpty => FileName == null;
	}
}
