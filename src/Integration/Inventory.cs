/*
 * Connects the deploy server to a sibling inventory installation by sending named commands with
 * JSON-shaped payloads and reading JSON replies back into plain objects.
 * ZALVOTOInventoryInstallation puts itself in the shared ZALVOTOSiblingInstallation.Current slot
 * on first use. Every facade below goes through its Send, which returns null when the sibling is
 * not installed, so callers fall back to false, null or nothing. TransferJson is the one bridge
 * between objects and Transfer values. DeployResponseFromAgent wires the agent host's replies into
 * a publisher the first time the class is touched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using QuabeNix.Authentication;
using QuabeNix.Data;
using QuabeNix.Integration;
using QuabeNix.RBAC;
using QuabeNix.Runner;

namespace QuabeNix.ZALVOTODeploy.Integration
{
	/// <summary>
	/// Each id kind is its own type, so an id of one table cannot be passed where another kind is
	/// expected.
	/// </summary>
	[Serializable] public sealed class InventoryScanProfileId : TypedId { public InventoryScanProfileId(int value) : base(value) { } }
	[Serializable] public sealed class ZALVOTOInventoryCollectionId : TypedId { public ZALVOTOInventoryCollectionId(int value) : base(value) { } }

	public interface IInventoryFeatures : ISiblingFeatures
	{
	}

	public interface IInventoryInstallation : ISiblingInstallation
	{
		/// <summary>
		/// Hides the base Features with the narrower type; the installation returns the same object
		/// for both.
		/// </summary>
		new IInventoryFeatures Features { get; }
	}

	public sealed class InventoryFeatures : IInventoryFeatures
	{
		public InventoryFeatures(IInventoryInstallation installation)
		{
		}
	}

	public sealed class ZALVOTOInventoryInstallation : ZALVOTOSiblingInstallation, IInventoryInstallation
	{
		readonly IInventoryFeatures _features;

		/// <summary>
		/// Private, so instances come only from Initialize, which also registers them as the shared
		/// current sibling.
		/// </summary>
		ZALVOTOInventoryInstallation() => _features = new InventoryFeatures(this);

		/// <summary>
		/// When the shared slot is empty or holds another kind of sibling, the as cast gives null
		/// and Initialize replaces the slot with a new inventory installation.
		/// </summary>
		public static new ZALVOTOInventoryInstallation Current => ZALVOTOSiblingInstallation.Current as ZALVOTOInventoryInstallation ?? Initialize();
		public override ISiblingFeatures Features => _features;
		IInventoryFeatures IInventoryInstallation.Features => _features;

		public static ZALVOTOInventoryInstallation Initialize()
		{
			var result = new ZALVOTOInventoryInstallation();
			// Without this, every read of Current would build a fresh installation instead of
			// finding this one.
			ZALVOTOSiblingInstallation.Current = result;
			return result;
		}

		// Null when the sibling is not installed.
		internal static Transfer Send(string command, object request)
		{
			var sibling = Current;
			// DeployWithAgent is the one caller that skips this IsInstalled check.
			return sibling.IsInstalled ? sibling.Execute(command, TransferJson.From(request)) : null;
		}
	}

	// Transfers to and from plain objects, through their JSON form.
	internal static class TransferJson
	{
		/// <summary>
		/// Anonymous objects serialize with their property names, so new { Computer = "pc1" }
		/// becomes {"Computer":"pc1"} before it is parsed into a Transfer.
		/// </summary>
		internal static Transfer From(object value) => TransferFormat.Json.ParseOrDefault(JsonConvert.SerializeObject(value));
		/// <summary>
		/// A null transfer, as Send gives when the sibling is missing, yields default(T), which is
		/// null for the list and dictionary types used here, so callers' ?. chains stop.
		/// </summary>
		internal static T Read<T>(Transfer value) => value == null ? default(T) : JsonConvert.DeserializeObject<T>(value.AsJson);
	}

	public sealed class ZALVOTOInventoryComputer
	{
		public string HostName { get; set; }
	}

	public sealed class ZALVOTOInventoryDatabase : IRBACStateIntegrationRequestService
	{
		/// <summary>
		/// Shape of each value in the GetScanUsers reply, which maps a computer name to its user
		/// name and password.
		/// </summary>
		sealed class ScanUser
		{
			public string UserName, Password;
		}

		public static ZALVOTOInventoryDatabase Current { get; } = new ZALVOTOInventoryDatabase();

		/// <summary>
		/// False both when the sibling is missing and when it answers false.
		/// </summary>
		public bool WakeComputer(string computer) => ZALVOTOInventoryInstallation.Send("WakeComputer", new { Computer = computer })?.BoolValue ?? false;

		/// <summary>
		/// The dictionary compares keys ignoring case, so a lookup of "PC1" finds the entry the
		/// reply gave as "pc1"; null when the sibling is missing.
		/// </summary>
		[CanBeNull]
		public Dictionary<string, Credentials> GetScanUsers(List<string> computers) =>
			TransferJson.Read<Dictionary<string, ScanUser>>(ZALVOTOInventoryInstallation.Send("GetScanUsers", new { Computers = computers }))
				?.ToDictionary(item => item.Key, item => new Credentials(item.Value.UserName, item.Value.Password), StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// The time goes out in the round-trip "o" format, which keeps its kind and fractional
		/// seconds.
		/// </summary>
		[CanBeNull]
		public List<ZALVOTOInventoryComputer> GetOnlineComputers(DateTime since) =>
			TransferJson.Read<List<ZALVOTOInventoryComputer>>(ZALVOTOInventoryInstallation.Send("GetOnlineComputers", new { Since = since.ToString("o") }));

		// Goes through even without Inventory.json: the sibling carries it to the agent host.
		public void DeployWithAgent(Transfer message) => ZALVOTOInventoryInstallation.Current.Execute("DeployWithAgent", message);
	}

	public sealed class ZALVOTOInventoryServer
	{
		public static ZALVOTOInventoryServer Current { get; } = new ZALVOTOInventoryServer();

		/// <summary>
		/// An empty anonymous object serializes to {}; the reply is ignored, so nothing happens
		/// when the sibling is missing.
		/// </summary>
		public void PublishNotifyRefreshAll() => ZALVOTOInventoryInstallation.Send("NotifyRefreshAll", new { });

		/// <summary>
		/// Hosts are sent by their fully qualified names.
		/// </summary>
		public void PublishNotifyRefreshComputers(TargetHostName[] computers) =>
			ZALVOTOInventoryInstallation.Send("NotifyRefreshComputers", new { Computers = computers.Select(item => item.FullyQualifiedName) });
	}

	public sealed class InventoryScanProfileServer
	{
		public static InventoryScanProfileServer Current { get; } = new InventoryScanProfileServer();

		/// <summary>
		/// A null profile sends Profile as null rather than failing.
		/// </summary>
		public void ScanComputers(InventoryScanProfileId profile, HashSet<string> computers) =>
			ZALVOTOInventoryInstallation.Send("ScanComputers", new { Profile = profile?.Value, Computers = computers });
	}

	public static class DeployResponseFromAgent
	{
		// Published by the agent host with each reply of an agent running a deployment.
		public static readonly NotifyPublisher<Transfer> Response = new NotifyPublisher<Transfer>();

		/// <summary>
		/// The static constructor runs on first access to Response, so the agent host's sink is set
		/// only once something touches this class.
		/// </summary>
		static DeployResponseFromAgent() => AgentHost.ResponseSink = Response.Publish;
	}
}
