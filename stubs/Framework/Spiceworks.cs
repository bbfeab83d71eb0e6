// Stand-in for the Spiceworks integration: the server is a JSON document at the configured host, the cache two tables.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using QuabeNix.Data;
using QuabeNix.Stats;

namespace QuabeNix.Spiceworks
{
	[Serializable]
	public sealed class SpiceworksCollectionId : TypedId
	{
		public SpiceworksCollectionId(int value) : base(value)
		{
		}
	}

	public sealed class SpiceworksComputer
	{
		public int Id { get; set; }
		public string Name { get; set; }

		public static int Count() => Convert.ToInt32(SpiceworksGroup.Rows("select count(distinct Name) from SpiceworksComputers").Single()[0]);

		public static int GetCount() => Count();
	}

	public sealed class SpiceworksGroup
	{
		private const string GroupsTable = "SpiceworksGroups(SpiceworksCollectionId INTEGER PRIMARY KEY, Name TEXT)";
		private const string ComputersTable = "SpiceworksComputers(SpiceworksCollectionId INTEGER NOT NULL, ComputerId INTEGER, Name TEXT NOT NULL)";

		[JsonIgnore]
		public SpiceworksCollectionId Id { get; set; }
		[JsonProperty("Id")]
		private int RawId { set => Id = new SpiceworksCollectionId(value); }
		public string Name { get; set; }
		public string FriendlyName => Name.IsEmpty() ? "Group " + Id : Name;
		public List<SpiceworksComputer> Computers { get; set; } = new List<SpiceworksComputer>();

		internal static List<DataRow> Rows(string sql)
		{
			using (var db = FrameworkTables.Connect(GroupsTable, ComputersTable))
			{
				return db.Query(sql).Rows.Cast<DataRow>().ToList();
			}
		}

		public static int Count() => Convert.ToInt32(Rows("select count(*) from SpiceworksGroups").Single()[0]);

		public static int GetCount() => Count();

		public static void RefreshGroup(SpiceworksGroup group, List<SpiceworksComputer> computers) =>
			Refresh(new[] { group }, new Dictionary<SpiceworksCollectionId, List<SpiceworksComputer>> { [group.Id] = computers }, false);

		public static void Refresh(List<SpiceworksGroup> groups, Dictionary<SpiceworksCollectionId, List<SpiceworksComputer>> computers) => Refresh(groups, computers, true);

		// A full refresh drops the groups the server no longer has; a group whose computers could not be read keeps its old ones.
		private static void Refresh(IEnumerable<SpiceworksGroup> groups, Dictionary<SpiceworksCollectionId, List<SpiceworksComputer>> computers, bool full)
		{
			using (var db = FrameworkTables.Connect(GroupsTable, ComputersTable))
			{
				using (var transaction = db.BeginTransaction())
				{
					if (full)
					{
						db.Execute("delete from SpiceworksGroups");
					}
					foreach (SpiceworksGroup group in groups)
					{
						db.Execute("insert or replace into SpiceworksGroups(SpiceworksCollectionId, Name) values (@0, @1)", group.Id, group.Name);
					}
					if (full)
					{
						db.Execute("delete from SpiceworksComputers where SpiceworksCollectionId not in (select SpiceworksCollectionId from SpiceworksGroups)");
					}
					foreach (var pair in computers)
					{
						db.Execute("delete from SpiceworksComputers where SpiceworksCollectionId = @0", pair.Key);
						pair.Value.ForEach(c => db.Execute("insert into SpiceworksComputers(SpiceworksCollectionId, ComputerId, Name) values (@0, @1, @2)", pair.Key, c.Id, c.Name));
					}
					transaction.Commit();
				}
			}
		}
	}

	public sealed class SpiceworksCache
	{
		public SpiceworksCache()
		{
			Groups = SpiceworksGroup.Rows("select SpiceworksCollectionId, Name from SpiceworksGroups")
				.Select(row => new SpiceworksGroup { Id = new SpiceworksCollectionId(Convert.ToInt32(row[0])), Name = row[1] as string })
				.ToDictionary(group => group.Id);
		}

		public IDictionary<SpiceworksCollectionId, SpiceworksGroup> Groups { get; }
	}

	public sealed class SpiceworksSettings : SettingsBase<SpiceworksSettings>
	{
		public static readonly Setting UserNameSetting = new Setting(nameof(UserName)), PasswordSetting = new Setting(nameof(Password)),
			HostNameSetting = new Setting(nameof(HostName)), PortSetting = new Setting(nameof(Port)), UseSSLSetting = new Setting(nameof(UseSSL));

		private SpiceworksServer _server;

		public string UserName { get => Get(""); set => Set(value); }
		public string Password { get => Get(""); set => Set(value); }
		// A file path, a URL, or a host name served at http(s)://host:port/.
		public string HostName { get => Get(""); set => Set(value); }
		public int Port { get => Get(80); set => Set(value); }
		public bool UseSSL { get => Get(false); set => Set(value); }
		public bool IsEnabled { get => Get(false); set => Set(value); }
		public TimeSpan SyncInterval { get => Get(TimeSpan.FromHours(1)); set => Set(value); }
		public bool IsModified => Get(false);
		public bool IsConfigured => HostName.IsNotEmpty();
		public bool IsRunning { get => Get(false); set => Set(value); }
		public bool DoManualSync { get => Get(false); set => Set(value); }
		public bool RestartSync { get => Get(false); set => Set(value); }
		public SpiceworksCollectionId RequestGroupSync { get => Get<SpiceworksCollectionId>(null); set => Set(value); }
		public DateTime? LastSync { get => Get<DateTime?>(null); set => Set(value); }
		public DateTime? SyncErrorTime { get => Get<DateTime?>(null); set => Set(value); }
		public Error SyncError { get => Get(Error.Empty); set => Set(value); }
		public int CurrentSyncTotalGroups { get => Get(0); set => Set(value); }
		public int CurrentSyncedGroups { get => Get(0); set => Set(value); }
		public int SyncedGroups { get => Get(0); set => Set(value); }
		public int SyncedComputers { get => Get(0); set => Set(value); }

		public SpiceworksServer Server => _server ?? (_server = new SpiceworksServer(this));

		public void Reconnect() => _server = null;
	}

	// Document: {"Groups":[{"Id":1,"Name":"Servers","Computers":[{"Id":10,"Name":"PC1"}]}]}, read on every call.
	public sealed class SpiceworksServer
	{
		private sealed class Document
		{
			public List<SpiceworksGroup> Groups = new List<SpiceworksGroup>();
		}

		private readonly SpiceworksSettings _settings;

		internal SpiceworksServer(SpiceworksSettings settings) => _settings = settings;

		private List<SpiceworksGroup> Read()
		{
			string host = _settings.HostName;
			if (File.Exists(host))
			{
				return JsonConvert.DeserializeObject<Document>(File.ReadAllText(host)).Groups;
			}
			string url = host.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || host.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
				? host : $"{(_settings.UseSSL ? "https" : "http")}://{host}:{_settings.Port}/";
			using (var client = new WebClient())
			{
				if (_settings.UserName.IsNotEmpty())
				{
					client.Credentials = new NetworkCredential(_settings.UserName, _settings.Password);
				}
				return JsonConvert.DeserializeObject<Document>(client.DownloadString(url)).Groups;
			}
		}

		public IEnumerable<SpiceworksGroup> GetAllGroups() => Read();

		public SpiceworksGroup GetGroup(SpiceworksCollectionId id) => Read().FirstOrDefault(group => group.Id == id) ?? throw new KeyNotFoundException($"Spiceworks group {id} not found");

		public IEnumerable<object> GetGroupComputers(SpiceworksGroup group) => GetGroup(group.Id).Computers;

		public IEnumerable<object> GetGroupComputers(SpiceworksCollectionId id, List<SpiceworksGroup> groups) => GetGroup(id).Computers;
	}
}
