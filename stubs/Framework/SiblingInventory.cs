// Stand-in for the sibling inventory product (ZALVOTO Inventory) and its server: state in <data>/ZALVOTO Inventory/Inventory.json.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Newtonsoft.Json;
using QuabeNix.Data;
using QuabeNix.Diagnostics;

namespace QuabeNix.Integration
{
	public sealed class SiblingInventory
	{
		private sealed class State
		{
			public string Mode { get; set; } = "Free";
			public string Version { get; set; } = "19.0";
			public string AgentStatus { get; set; }
			public bool Compatible { get; set; } = true;
			public List<Computer> Computers { get; set; } = new List<Computer>();
			public Dictionary<string, ScanUser> ScanUsers { get; set; } = new Dictionary<string, ScanUser>(StringComparer.OrdinalIgnoreCase);
			public Dictionary<string, List<string>> Collections { get; set; } = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
		}

		private sealed class Computer
		{
			public string HostName { get; set; }
			public DateTime? LastOnline { get; set; }
		}

		private sealed class ScanUser
		{
			public string UserName { get; set; }
			public string Password { get; set; }
		}

		private readonly object _lock = new object();
		private State _lastState;
		private Timer _dropFolderTimer;
		private int _polling;

		public static SiblingInventory Current { get; } = new SiblingInventory();

		public string Folder => Path.Combine(AppInfo.Entry.CompanyCommonAppDataFolder, "ZALVOTO Inventory");
		public string StateFile => Path.Combine(Folder, "Inventory.json");
		public string RequestsLog => Path.Combine(Folder, "Requests.log");
		public string DropFolder => Path.Combine(Folder, "ToDeploy");

		public bool IsInstalled => File.Exists(StateFile);
		public string Mode => Read()?.Mode ?? "Free";
		public bool IsCompatible => Read()?.Compatible ?? false;
		public Version Version => Version.TryParse(Read()?.Version, out var version) ? version : null;
		public string AgentStatus => Read()?.AgentStatus;

		// Read on every use so a tester's edit is seen at once; a file caught mid-write keeps the last good state.
		private State Read()
		{
			if (!IsInstalled)
			{
				return null;
			}
			try
			{
				return _lastState = JsonConvert.DeserializeObject<State>(File.ReadAllText(StateFile)) ?? new State();
			}
			catch (Exception ex) when (_lastState != null)
			{
				Log.Current.Debug(ex);
				return _lastState;
			}
		}

		public Transfer Execute(string command, Transfer request)
		{
			LogRequest(command, command == "DeployWithAgent" ? $"{request.TypeName} {request["HostName"]?.StringValue}" : request?.AsJson);
			State state = Read() ?? new State();
			switch (command)
			{
			case "GetOnlineComputers":
				DateTime since = AsLocal(DateTime.TryParse(request["Since"]?.StringValue, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed) ? parsed : DateTime.MinValue);
				return Json(state.Computers.Where(c => c.LastOnline.HasValue && AsLocal(c.LastOnline.Value) >= since).Select(c => new { c.HostName }));
			case "GetScanUsers":
				var users = new Dictionary<string, ScanUser>();
				foreach (string name in Names(request["Computers"]))
				{
					ScanUser user = state.ScanUsers.FirstOrDefault(item => SameHost(item.Key, name)).Value ?? state.ScanUsers.GetValue("*");
					if (user != null)
					{
						users[name] = user;
					}
				}
				return Json(users);
			case "WakeComputer":
				return Json(state.Computers.Any(c => SameHost(c.HostName, request["Computer"]?.StringValue)));
			case "GetComputerIsMemberOfCollection":
				List<string> members = state.Collections.GetValue(request["CollectionId"]?.StringValue ?? "") ?? new List<string>();
				return Json(members.Any(member => SameHost(member, request["HostName"]?.StringValue)));
			case "DeployWithAgent":
				byte[] message = IntegrationServer.Current.DecryptFromSibling(request["Data"].BinaryValue);
				AgentHost.For(request["HostName"].StringValue).Send(new TransferBinary(message));
				return new TransferNull();
			default:
				// ScanComputers and the refresh notices are only recorded.
				return new TransferNull();
			}
		}

		// What the agent on hostName asks the sibling while it runs a deployment: membership is asked of its own computer.
		public Transfer ExecuteForAgent(string hostName, string command, Transfer data)
		{
			if (command == "GetComputerIsMemberOfCollection")
			{
				data.Add("HostName", hostName);
			}
			return Execute(command, data);
		}

		private void LogRequest(string command, string text)
		{
			lock (_lock)
			{
				Directory.CreateDirectory(Folder);
				File.AppendAllText(RequestsLog, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}\t{command}\t{text?.Replace("\r", "").Replace("\n", " ")}{Environment.NewLine}");
			}
		}

		private static Transfer Json(object value) => AppDomainIntegration.Parse(JsonConvert.SerializeObject(value));

		private static DateTime AsLocal(DateTime value) => value.Kind == DateTimeKind.Utc ? value.ToLocalTime() : value;

		private static IEnumerable<string> Names(Transfer list) => list?.ListItems?.Select(item => item.StringValue) ?? Enumerable.Empty<string>();

		private static string ShortName(string host) => host == null || IPAddress.TryParse(host, out _) ? host : host.Split('.')[0];

		private static bool SameHost(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase) || string.Equals(ShortName(a), ShortName(b), StringComparison.OrdinalIgnoreCase);

		// The requests the sibling sends this product: <Command>[.anything].json in ToDeploy, answered in <name>.reply.json.
		internal void StartDropFolder()
		{
			lock (_lock)
			{
				_dropFolderTimer = _dropFolderTimer ?? new Timer(_ => PollDropFolder(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
			}
		}

		private void PollDropFolder()
		{
			if (Interlocked.Exchange(ref _polling, 1) == 1)
			{
				return;
			}
			try
			{
				if (Directory.Exists(DropFolder))
				{
					foreach (string file in Directory.GetFiles(DropFolder, "*.json").Where(f => !f.EndsWith(".reply.json", StringComparison.OrdinalIgnoreCase)).OrderBy(File.GetLastWriteTimeUtc))
					{
						RunRequestFile(file);
					}
				}
			}
			catch (Exception ex)
			{
				Log.Current.Warning(ex);
			}
			finally
			{
				_polling = 0;
			}
		}

		private void RunRequestFile(string file)
		{
			string name = Path.GetFileNameWithoutExtension(file);
			Transfer request = TransferFormat.Json.ParseOrDefault(File.ReadAllText(file));
			if (request == null && File.GetLastWriteTime(file).Elapsed() < TimeSpan.FromSeconds(5))
			{
				return; // probably still being written
			}
			File.Delete(file);
			string reply;
			try
			{
				reply = IntegrationServer.Current.Execute(name.Split('.')[0], request ?? throw new FormatException($"{name}.json is not JSON")).AsJson;
			}
			catch (Exception ex)
			{
				Log.Current.Warning(ex, "Integration request " + name);
				reply = JsonConvert.SerializeObject(new { Error = ex.StripWrapperExceptions().Message });
			}
			string replyFile = Path.Combine(DropFolder, name + ".reply.json");
			File.WriteAllText(replyFile + ".tmp", reply);
			File.Delete(replyFile);
			File.Move(replyFile + ".tmp", replyFile);
		}
	}
}
