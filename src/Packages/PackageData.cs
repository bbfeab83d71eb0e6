using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Xml.Linq;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;
using QuabeNix.Diagnostics;
using QuabeNix.Runner;
using QuabeNix.ZALVOTODeploy.Integration;
using QuabeNix.ZALVOTODeploy.Library;

namespace QuabeNix.ZALVOTODeploy.Packages
{
	public sealed class Package
	{
		public PackageId Id { get; set; }
		public string Name { get; set; }
		public string Path { get; set; }
		public PackageDefinition Definition { get; set; }
		public LibraryPackageVersionId LibraryPackageVersionId { get; set; }

		[CanBeNull]
		public static Package Open(PackageId id)
		{
			if (id == null) return null;
			using (var db = DatabaseManager.Current.Connect())
			{
				var rows = db.Query("select * from Packages where PackageId = @0", id).Rows;
				if (rows.Count == 0) return null;
				var row = rows[0];
				var definition = PackageDefinition.Open(TypedId.From<PackageDefinitionId>(row["PackageDefinitionId"]));
				// Callers read Definition unchecked: a package whose definition is gone is gone.
				return definition == null ? null : new Package
				{
					Id = id, Name = row["Name"] as string, Path = row["Path"] as string ?? row["Name"] as string,
					LibraryPackageVersionId = TypedId.From<LibraryPackageVersionId>(row["LibraryPackageVersionId"]),
					Definition = definition,
				};
			}
		}

		public static int GetCountLocal() => Count("LibraryPackageId is null");
		public static int GetCountLibrary() => Count("LibraryPackageId is not null and IsAutoDownload = 0");
		public static int GetCountAutoDownload() => Count("IsAutoDownload = 1");

		static int Count(string where)
		{
			using (var db = DatabaseManager.Current.Connect())
				return db.QueryValue<int>("select count(*) from Packages where " + where);
		}
	}

	public sealed class PackageDataManager
	{
		public static PackageDataManager Current { get; } = new PackageDataManager();

		public string GetPath(PackageId id)
		{
			using (var db = DatabaseManager.Current.Connect())
				return db.QueryValue<string>("select coalesce(Path, Name) from Packages where PackageId = @0", id);
		}

		public PackageId Create(string name, string path, PackageDefinition definition)
		{
			using (var db = DatabaseManager.Current.Connect())
			{
				PackageDefinitionDataManager.Current.Insert(db, definition);
				db.Insert("Packages", "Name, Path, PackageDefinitionId", name, path, definition.Id);
				var id = db.GetLastInsertId<PackageId>();
				PackageDefinition.Inserted.Publish(definition);
				return id;
			}
		}
	}

	public sealed class PackageDefinitionDataManager : IPackageDefinitionRepository
	{
		const string StepQuery = "select s.*, (select min(PackageId) from Packages p where p.PackageDefinitionId = s.TargetPackageDefinitionId) as TargetPackageId from PackageSteps s where ";
		public static PackageDefinitionDataManager Current { get; } = new PackageDefinitionDataManager();

		public PackageDefinition Open(PackageDefinitionId id)
		{
			if (id == null) return null;
			using (var db = DatabaseManager.Current.Connect())
			{
				var rows = db.Query("select * from PackageDefinitions where PackageDefinitionId = @0", id).Rows;
				if (rows.Count == 0) return null;
				var row = rows[0];
				var result = new PackageDefinition
				{
					Id = id, Timeout = Int(row["Timeout"]), CopyMode = (CopyMode) Int(row["CopyMode"]),
					ScanAfterDeployment = Int(row["ScanAfterDeployment"]) != 0, HasBeenModified = Int(row["HasBeenModified"]) != 0,
					InventoryScanProfileId = TypedId.From<InventoryScanProfileId>(row["InventoryScanProfileId"]),
					RunAs = row["RunAs"] is DBNull ? (RunAsUser?) null : (RunAsUser) Int(row["RunAs"]),
				};
				foreach (DataRow step in db.Query(StepQuery + "s.PackageDefinitionId = @0 order by s.Position, s.PackageStepId", id).Rows)
					result.Steps.Add(CreateStep(step));
				foreach (DataRow c in db.Query("select * from PackageConditions where PackageDefinitionId = @0 order by PackageConditionId", id).Rows)
					result.Conditions.Add(new PackageCondition
					{
						ConditionMode = (CollectionConditionMode) Int(c["ConditionMode"]),
						InventoryCollectionId = TypedId.From<ZALVOTOInventoryCollectionId>(c["InventoryCollectionId"]),
					});
				return result;
			}
		}

		public RunAsUser? GetRunAs(PackageDefinitionId id) => Open(id)?.RunAs;

		internal PackageStep OpenStep(PackageStepId id)
		{
			using (var db = DatabaseManager.Current.Connect())
			{
				var rows = db.Query(StepQuery + "s.PackageStepId = @0", id).Rows;
				return rows.Count == 0 ? null : CreateStep(rows[0]);
			}
		}

		internal void Insert(SqliteConnection db, PackageDefinition d)
		{
			db.Insert("PackageDefinitions", "Timeout, CopyMode, ScanAfterDeployment, InventoryScanProfileId, RunAs, HasBeenModified",
				d.Timeout, d.CopyMode, d.ScanAfterDeployment, d.InventoryScanProfileId, d.RunAs, d.HasBeenModified);
			d.Id = db.GetLastInsertId<PackageDefinitionId>();
			var position = 0;
			foreach (PackageStep s in d.Steps)
			{
				db.Insert("PackageSteps", "PackageDefinitionId, Position, Type, Title, FilePath, CommandText, TargetPackageDefinitionId", d.Id, position++,
					s is InstallStep ? "Install" : s is NestedPackageStep ? "NestedPackage" : "Command", s.Title, s.FilePath, s.CommandText,
					(s as NestedPackageStep)?.TargetPackageDefinitionId);
				s.Id = db.GetLastInsertId<PackageStepId>();
			}
		}

		static PackageStep CreateStep(DataRow row)
		{
			var type = row["Type"] as string;
			PackageStep step = type == "Command" ? new PackageStep() : type == "NestedPackage" ? new NestedPackageStep
			{
				TargetPackageDefinitionId = TypedId.From<PackageDefinitionId>(row["TargetPackageDefinitionId"]),
				TargetPackageId = TypedId.From<PackageId>(row["TargetPackageId"]),
			} : new InstallStep();
			step.Id = TypedId.From<PackageStepId>(row["PackageStepId"]);
			step.Title = row["Title"] as string;
			step.FilePath = row["FilePath"] as string;
			step.CommandText = row["CommandText"] as string;
			return step;
		}

		internal static int Int(object value) => value == null || value is DBNull ? 0 : Convert.ToInt32(value);
	}

	public sealed class PackageServer
	{
		public static PackageServer Current { get; } = new PackageServer();

		// Moves each auto-download package to the newest version of the library package it follows,
		// at once, after the delay since the version appeared, or never (manual), by the approval mode.
		public void AutoDownloadApproval(Func<bool> isRunning)
		{
			var settings = AutoDeployDefaultSettings.Current;
			if (settings.ApprovalMode == AutoDeployApprovalMode.Manual) return;
			var delay = settings.ApprovalMode == AutoDeployApprovalMode.Delayed ? settings.DelayedApprovalTimeSpan : TimeSpan.Zero;
			using (var db = DatabaseManager.Current.Connect())
			{
				var rows = db.Query(@"select p.PackageId, v.LibraryPackageVersionId, v.PackageDefinitionId, v.Created from Packages p
					join LibraryPackageVersions v on v.LibraryPackageVersionId = (select LibraryPackageVersionId from LibraryPackageVersions
						where LibraryPackageId = p.LibraryPackageId order by Released desc, LibraryPackageVersionId desc limit 1)
					where p.IsAutoDownload = 1 and v.LibraryPackageVersionId is not p.LibraryPackageVersionId").Rows;
				foreach (DataRow row in rows)
				{
					if (!isRunning()) return;
					if (row["Created"] is DateTime created && created + delay > DateTime.Now) continue;
					var packageId = TypedId.From<PackageId>(row["PackageId"]);
					var versionId = TypedId.From<LibraryPackageVersionId>(row["LibraryPackageVersionId"]);
					db.Execute("update Packages set LibraryPackageVersionId = @1, PackageDefinitionId = coalesce(@2, PackageDefinitionId) where PackageId = @0",
						packageId, versionId, TypedId.From<PackageDefinitionId>(row["PackageDefinitionId"]));
					Log.Current.Debug("Approved library version {0} for package {1}", versionId, packageId);
				}
			}
		}
	}

	public sealed class ImporterServer
	{
		public static ImporterServer Current { get; } = new ImporterServer();

		// A package file is XML: <Package Name=".." Timeout=".."><Step Type="Install|Command" Title=".."
		// FilePath=".." CommandText=".."/></Package>; an empty file holds no package.
		[CanBeNull]
		public XElement ExtractZalvotoPkg(string path)
		{
			var text = File.ReadAllText(path);
			return text.Trim().Length == 0 ? null : XElement.Parse(text);
		}
	}

	public static class Importer
	{
		// Yields the package unsaved; the options (DoNotSave ...) and kinds fit that only use.
		public static IEnumerable Import([CanBeNull] XElement package, object parent, Dictionary<string, string> options, string[] kinds)
		{
			if (package == null) yield break;
			var definition = new PackageDefinition { Timeout = (int?) package.Attribute("Timeout") ?? 0 };
			foreach (var s in package.Elements("Step"))
			{
				var step = (string) s.Attribute("Type") == "Command" ? new PackageStep() : new InstallStep();
				step.Title = (string) s.Attribute("Title");
				step.FilePath = (string) s.Attribute("FilePath");
				step.CommandText = (string) s.Attribute("CommandText");
				definition.Steps.Add(step);
			}
			var name = (string) package.Attribute("Name");
			yield return new Package { Name = name, Path = name, Definition = definition };
		}
	}
}
