/*
 * Logging event ids for deployments. Each pairs a number with its field name through nameof, so
 * the text follows any rename of the field.
 */
using QuabeNix.Diagnostics;

namespace QuabeNix.ZALVOTODeploy.Diagnostics
{
	public static class DeployEventIds
	{
		public static class Deployment
		{
			public static readonly EventId BlankPassword = new EventId(5001, nameof(BlankPassword));
			public static readonly EventId InventoryScanUserNotFound = new EventId(5002, nameof(InventoryScanUserNotFound));
			public static readonly EventId OnlineComputers = new EventId(5003, nameof(OnlineComputers));
			public static readonly EventId StartHeartbeatSchedule = new EventId(5004, nameof(StartHeartbeatSchedule));
			public static readonly EventId StartingSchedlue = new EventId(5005, nameof(StartingSchedlue));
		}
	}
}
