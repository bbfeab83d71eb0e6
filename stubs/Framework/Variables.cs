// Stand-in for the framework's custom and system variables, kept in CustomVariables/SystemVariables tables.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuabeNix.Data;
using QuabeNix.Serialization;
using QuabeNix.Stats;

namespace QuabeNix.Variables
{
	[Serializable]
	public sealed class CustomVariableId : TypedId
	{
		public CustomVariableId(int value) : base(value)
		{
		}
	}

	[Streamable]
	public sealed class CustomVariable
	{
		[Streamable] public CustomVariableId Id { get; set; }
		[Streamable] public string Name { get; set; }
		[Streamable] public string Value { get; set; }
	}

	public sealed class CustomVariableServer
	{
		public static CustomVariableServer Current { get; } = new CustomVariableServer();

		public IEnumerable<CustomVariable> OpenAll() => FrameworkTables.Rows("CustomVariables(CustomVariableId INTEGER PRIMARY KEY, Name TEXT NOT NULL UNIQUE, Value TEXT)", "select * from CustomVariables")
			.Select(row => new CustomVariable { Id = new CustomVariableId(Convert.ToInt32(row[0])), Name = row["Name"] as string, Value = row["Value"] as string }).ToList();
	}

	public interface ICustomVariableProtocol : IStreamable
	{
		INotifySubscriber<InstanceChangedEventArgs<CustomVariable, CustomVariableId>> Changed { get; }
		INotifySubscriber<CustomVariable> Inserted { get; }
		INotifySubscriber<CustomVariable> Updated { get; }
		INotifySubscriber<CustomVariableId> Deleted { get; }
		CustomVariable Open(CustomVariableId id);
		IEnumerable<CustomVariable> OpenAll();
	}

	internal static class VariableExpander
	{
		// $(Name) from the system then the custom variables, then %ENV% references.
		public static string Expand(string text)
		{
			if (text?.Contains("$(") == true)
			{
				var values = _System.SystemVariableServer.Current.OpenAll().Select(v => (v.Name, v.Value)).Concat(CustomVariableServer.Current.OpenAll().Select(v => (v.Name, v.Value)));
				foreach (var (name, value) in values)
				{
					text = text.Replace("$(" + name + ")", value ?? "");
				}
			}
			return text == null ? null : Environment.ExpandEnvironmentVariables(text);
		}
	}
}

namespace QuabeNix.Variables._System
{
	[Serializable]
	public sealed class SystemVariableId : TypedId
	{
		public SystemVariableId(int value) : base(value)
		{
		}
	}

	[Streamable]
	public sealed class SystemVariable
	{
		[Streamable] public SystemVariableId Id { get; set; }
		[Streamable] public string Name { get; set; }
		[Streamable] public string Value { get; set; }
	}

	public sealed class SystemVariableServer
	{
		public static SystemVariableServer Current { get; } = new SystemVariableServer();

		// Repository is always there (id 0): the product's repository path (its default folder when unset) unless a row overrides it.
		public IEnumerable<SystemVariable> OpenAll()
		{
			var rows = FrameworkTables.Rows("SystemVariables(SystemVariableId INTEGER PRIMARY KEY, Name TEXT NOT NULL UNIQUE, Value TEXT)", "select * from SystemVariables")
				.Select(row => new SystemVariable { Id = new SystemVariableId(Convert.ToInt32(row[0])), Name = row["Name"] as string, Value = row["Value"] as string }).ToList();
			if (!rows.Any(v => v.Name == "Repository"))
			{
				string path = DatabaseManager.Current?.ReadSetting("RepositorySettings.Path");
				path = path.IsEmpty() ? Path.Combine(AppInfo.Entry.CompanyCommonAppDataFolder, "ZALVOTO Deploy", "Repository") : path;
				rows.Insert(0, new SystemVariable { Id = new SystemVariableId(0), Name = "Repository", Value = Environment.ExpandEnvironmentVariables(path) });
			}
			return rows;
		}
	}

	public interface ISystemVariableProtocol : IStreamable
	{
		INotifySubscriber<InstanceChangedEventArgs<SystemVariable, SystemVariableId>> Changed { get; }
		INotifySubscriber<SystemVariable> Inserted { get; }
		INotifySubscriber<SystemVariable> Updated { get; }
		INotifySubscriber<SystemVariableId> Deleted { get; }
		SystemVariable Open(SystemVariableId id);
		IEnumerable<SystemVariable> OpenAll();
	}
}
