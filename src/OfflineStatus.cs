namespace QuabeNix.ZALVOTODeploy
{
	// What a deployment does with an offline computer: ping first, wake it, queue a retry.
	public sealed class OfflineStatus
	{
		public bool UsePing { get; set; }
		public bool TryWol { get; set; }
		public bool Retry { get; set; }
	}

	public interface IOfflineStatusDataManager
	{
	}

	// The rows are read with the deployment or schedule that points at them (ScheduleDataManager.GetActualOfflineStatus).
	public sealed class OfflineStatusDataManager : IOfflineStatusDataManager
	{
	}
}
