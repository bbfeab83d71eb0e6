/*
 * Holds deploy-server endpoints and a display string used elsewhere. DeploymentServer records the
 * nested packages of a deployment and passes computer-count updates on to subscribers. The
 * remaining server classes and DeployProtocolServer.Initialize do nothing here.
 */
using DryIoc;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;
using QuabeNix.ZALVOTODeploy.Deployments;
using QuabeNix.ZALVOTODeploy.Packages;

namespace QuabeNix.ZALVOTODeploy
{
	internal static class DeployAppStrings
	{
		/// <summary>
		/// The failed-test title ServerCollectionCondition uses when the membership check does not
		/// pass.
		/// </summary>
		public const string Condition_Display_Collection_Membership = "Collection membership";
	}

	internal static class DeployProtocolServer
	{
		public static void Initialize(Container container)
		{
		}
	}

	// The console's protocol endpoints; the console is not part of this project, so they only carry what the server publishes.
	public sealed class ScheduleServer
	{
	}

	public sealed class OfflineStatusServer
	{
	}

	public sealed class DeploymentServer
	{
		public static DeploymentServer Current { get; } = new DeploymentServer();

		/// <summary>
		/// Subscribers get only the subscriber side; updates go out through
		/// PublishDeploymentComputerCountsUpdated.
		/// </summary>
		public INotifySubscriber<DeploymentComputerCounts> ComputerCountsUpdated => _computerCountsUpdated;
		readonly NotifyPublisher<DeploymentComputerCounts> _computerCountsUpdated = new NotifyPublisher<DeploymentComputerCounts>();

		/// <summary>
		/// Writes on the caller's connection, so the row can share that caller's open transaction.
		/// </summary>
		public void InsertNestedPackage(SqliteConnection db, DeploymentId deploymentId, PackageId packageId) =>
			db.Insert("DeploymentNestedPackages", "DeploymentId, PackageId", deploymentId, packageId);

		public void PublishDeploymentComputerCountsUpdated(DeploymentComputerCounts counts) => _computerCountsUpdated.Publish(counts);
	}

	public sealed class DeploymentComputerServer
	{
	}

	public sealed class DeploymentComputerStepServer
	{
	}
}
