/*
 * Gives the server deployment details: a performance snapshot serialized through TransferJson,
 * plus two marker types with no members.
 */
using QuabeNix.Data;
using QuabeNix.Performance;
using QuabeNix.Server;
using QuabeNix.ZALVOTODeploy.Integration;
using QuabeNix.ZALVOTODeploy.PerformanceCounters;

namespace QuabeNix.ZALVOTODeploy.Tools
{
	public sealed class DeployPerformanceSnapshotProvider : IPerformanceSnapshotProvider
	{
		/// <summary>
		/// Reads the running-deployment counter on each call, and the three limits from the current
		/// PerformanceSettings.
		/// </summary>
		public Transfer GetSnapshot() => TransferJson.From(new
		{
			RunningComputers = DeploymentCounters.NumberOfRunningDeployments.RawValue,
			PerformanceSettings.Current.MaxServerThreads,
			PerformanceSettings.Current.MaxDeploymentThreads,
			PerformanceSettings.Current.BandwidthLimitPercent,
		});
	}

	public sealed class DeploySummaryConfigWriter : ISummaryConfigWriter
	{
	}

	// Marks the assembly that holds the importer.
	public sealed class ImporterProtocol
	{
	}
}
