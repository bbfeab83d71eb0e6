/*
 * Reads and writes packages, their definitions and steps in the deploy database, and turns package
 * files into packages. Package.Open loads a package row and its definition through
 * PackageDefinitionDataManager, which rebuilds steps and conditions and can insert a whole
 * definition with its steps in order. PackageDataManager.Create and the library pass both insert
 * the definition first, because the owning row must store its id, and then publish
 * PackageDefinition.Inserted. PackageServer moves auto-download packages onto new library
 * versions. ImporterServer and Importer turn a package file into an unsaved Package, using the
 * same CreateStep as database rows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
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
			DataRow row = DeployDb.Rows("select * from Packages where PackageId = @0", id).FirstOrDefault();
			// A missing package row and a missing definition both end in null.
			var definition = row == null ? null : PackageDefinition.Open(row.Get<PackageDefinitionId>("PackageDefinitionId"));
			// Callers read Definition unchecked: a package whose definition is gone is gone.
			return definition == null ? null : new Package
			{
				Id = id, Name = row.Get<string>("Name"), Path = row.Get<string>("Path") ?? row.Get<string>("Name"),
				LibraryPackageVersionId = row.Get<LibraryPackageVersionId>("LibraryPackageVersionId"), Definition = definition,
			};
		}

		/// <summary>
		/// Local packages have no library package; library packages have one but are not
		/// auto-download; the third count takes every auto-download row.
		/// </summary>
		public static int GetCountLocal() => Count("LibraryPackageId is null");
		public static int GetCountLibrary() => Count("LibraryPackageId is not null and IsAutoDownload = 0");
		public static int GetCountAutoDownload() => Count("IsAutoDownload = 1");

		static int Count(string where) => DeployDb.Value<int>("select count(*) from Packages where " + where);
	}

	public sealed class PackageDataManager
	{
		public static PackageDataManager Current { get; } = new PackageDataManager();

		public string GetPath(PackageId id) => DeployDb.Value<string>("select coalesce(Path, Name) from Packages where PackageId = @0", id);

		public PackageId Create(string name, string path, PackageDefinition definition)
		{
			using (var db = DatabaseManager.Current.Connect())
			{
				// Must run first: Insert sets definition.Id, which the Packages row stores.
				PackageDefinitionDataManager.Current.Insert(db, definition);
				db.Insert("Packages", "Name, Path, PackageDefinitionId", name, path, definition.Id);
				// Read on the same connection right after the insert, so it is the new package's
				// id.
				var id = db.GetLastInsertId<PackageId>();
				PackageDefinition.Inserted.Publish(definition);
				return id;
			}
		}
	}

	public sealed class PackageDefinitionDataManager : IPackageDefinitionRepository
	{
		/// <summary>
		/// TargetPackageId is the lowest PackageId of any package using a nested step's target
		/// definition, or null when none does. The text ends in "where " so callers append their
		/// condition.
		/// </summary>
		const string StepQuery = "select s.*, (select min(PackageId) from Packages p where p.PackageDefinitionId = s.TargetPackageDefinitionId) as TargetPackageId from PackageSteps s where ";
		public static PackageDefinitionDataManager Current { get; } = new PackageDefinitionDataManager();

		public PackageDefinition Open(PackageDefinitionId id)
		{
			DataRow row = DeployDb.Rows("select * from PackageDefinitions where PackageDefinitionId = @0", id).FirstOrDefault();
			if (row == null) return null;
			var result = new PackageDefinition
			{
				Id = id, Timeout = row.Get<int>("Timeout"), ActualCopyMode = row.Get<CopyMode>("CopyMode"),
				ActualScanAfterDeployment = row.Get<bool>("ScanAfterDeployment"), HasBeenModified = row.Get<bool>("HasBeenModified"),
				ActualInventoryScanProfileId = row.Get<InventoryScanProfileId>("InventoryScanProfileId"), RunAs = row.Get<RunAsUser?>("RunAs"),
			};
			// Ordered by Position, which Insert writes as 0, 1, 2 in list order, so steps come
			// back in the order they were saved; the step id breaks ties.
			result.Steps.AddRange(DeployDb.Rows(StepQuery + "s.PackageDefinitionId = @0 order by s.Position, s.PackageStepId", id).Select(CreateStep));
			result.Conditions.AddRange(DeployDb.Rows("select * from PackageConditions where PackageDefinitionId = @0 order by PackageConditionId", id).Select(c => new PackageCondition
			{
				ConditionMode = c.Get<CollectionConditionMode>("ConditionMode"), InventoryCollectionId = c.Get<ZALVOTOInventoryCollectionId>("InventoryCollectionId"),
			}));
			return result;
		}

		/// <summary>
		/// Loads the whole definition with its steps just to read RunAs; null when the definition
		/// is missing.
		/// </summary>
		public RunAsUser? GetRunAs(PackageDefinitionId id) => Open(id)?.RunAs;

		/// <summary>
		/// Null when no step has this id.
		/// </summary>
		internal PackageStep OpenStep(PackageStepId id) => DeployDb.Rows(StepQuery + "s.PackageStepId = @0", id).Select(CreateStep).FirstOrDefault();

		internal void Insert(SqliteConnection db, PackageDefinition definition)
		{
			db.Insert("PackageDefinitions", "Timeout, CopyMode, ScanAfterDeployment, InventoryScanProfileId, RunAs, HasBeenModified",
				definition.Timeout, definition.ActualCopyMode, definition.ActualScanAfterDeployment, definition.ActualInventoryScanProfileId, definition.RunAs, definition.HasBeenModified);
			// Set before the steps are written, so each step row points at this definition.
			definition.Id = db.GetLastInsertId<PackageDefinitionId>();
			var position = 0;
			foreach (PackageStep step in definition.Steps)
			{
				// InstallStep is stored as "Install" and NestedPackageStep as "NestedPackage"; any
				// other step, including a plain PackageStep, is stored as "Command".
				// TargetPackageDefinitionId is null for all but nested steps.
				db.Insert("PackageSteps", "PackageDefinitionId, Position, Type, Title, FilePath, CommandText, TargetPackageDefinitionId", definition.Id, position++,
					step is InstallStep ? "Install" : step is NestedPackageStep ? "NestedPackage" : "Command", step.Title, step.FilePath, step.CommandText,
					(step as NestedPackageStep)?.TargetPackageDefinitionId);
				// Each step object gets the id of its new row.
				step.Id = db.GetLastInsertId<PackageStepId>();
			}
		}

		static PackageStep CreateStep(DataRow row)
		{
			PackageStep step = CreateStep(name => row.Get<object>(name));
			step.Id = row.Get<PackageStepId>("PackageStepId");
			// Only nested steps carry TargetPackageId, taken from the StepQuery subquery column.
			if (step is NestedPackageStep nested) nested.TargetPackageId = row.Get<PackageId>("TargetPackageId");
			return step;
		}

		// A step from its Type (Install, Command or NestedPackage) and its other fields by name, as a step row,
		// a CreatePackage request or a package file's Step element holds them.
		internal static PackageStep CreateStep(Func<string, object> field)
		{
			var type = field("Type") as string;
			// "Command" gives a plain PackageStep and "NestedPackage" a nested step; any other
			// value, including a missing or null Type, gives an InstallStep, so a file Step
			// without a Type installs.
			PackageStep step = type == "Command" ? new PackageStep() : type == "NestedPackage" ? new NestedPackageStep
			{
				TargetPackageDefinitionId = (PackageDefinitionId) DbValue.To(field("TargetPackageDefinitionId"), typeof(PackageDefinitionId)),
			} : new InstallStep();
			// The as casts turn DBNull or a missing attribute into null.
			step.Title = field("Title") as string;
			step.FilePath = field("FilePath") as string;
			step.CommandText = field("CommandText") as string;
			return step;
		}
	}

	public sealed class PackageServer
	{
		public static PackageServer Current { get; } = new PackageServer();

		// Moves each auto-download package to the newest version of the library package it follows,
		// at once, after the delay since the version appeared, or never (manual), by the approval mode; a version
		// whose definition is not made yet waits for a later pass.
		public void AutoDownloadApproval(Func<bool> isRunning)
		{
			var settings = AutoDeployDefaultSettings.Current;
			// Manual approval returns at once; Delayed waits DelayedApprovalTimeSpan, and any
			// other mode approves with no delay.
			if (settings.ApprovalMode == AutoDeployApprovalMode.Manual) return;
			var delay = settings.ApprovalMode == AutoDeployApprovalMode.Delayed ? settings.DelayedApprovalTimeSpan : TimeSpan.Zero;
			using (var db = DatabaseManager.Current.Connect())
			{
				// For each auto-download package, the newest version of its library package is
				// picked by Released (text such as yyyy-MM-dd, which sorts by date) and then by
				// id. A row is kept only if that version differs from the current one, where "is
				// not" also matches a package with no version yet, and the version already has a
				// definition.
				var rows = db.Query(@"select p.PackageId, v.LibraryPackageVersionId, v.PackageDefinitionId, v.Created from Packages p
					join LibraryPackageVersions v on v.LibraryPackageVersionId = (select LibraryPackageVersionId from LibraryPackageVersions
						where LibraryPackageId = p.LibraryPackageId order by Released desc, LibraryPackageVersionId desc limit 1)
					where p.IsAutoDownload = 1 and v.LibraryPackageVersionId is not p.LibraryPackageVersionId and v.PackageDefinitionId is not null").Rows;
				foreach (DataRow row in rows)
				{
					// Checked before each row, so a stop request ends the pass between updates and
					// leaves earlier approvals in place.
					if (!isRunning()) return;
					// With Created at 10:00 and a 2-hour delay, the row is skipped at 11:30 and
					// approved at a pass after 12:00; a null Created is never skipped.
					if (row["Created"] is DateTime created && created + delay > DateTime.Now) continue;
					var packageId = row.Get<PackageId>("PackageId");
					var versionId = row.Get<LibraryPackageVersionId>("LibraryPackageVersionId");
					// The package now points at the same definition row as the library version
					// rather than at a copy of it.
					db.Execute("update Packages set LibraryPackageVersionId = @1, PackageDefinitionId = @2 where PackageId = @0",
						packageId, versionId, row.Get<PackageDefinitionId>("PackageDefinitionId"));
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
			// Text that is empty or only whitespace gives null; any other text that is not valid
			// XML makes XElement.Parse throw.
			return text.Trim().Length == 0 ? null : XElement.Parse(text);
		}
	}

	public static class Importer
	{
		// Yields the package unsaved; the options (DoNotSave ...) and kinds fit that only use.
		public static IEnumerable Import([CanBeNull] XElement package, object parent, Dictionary<string, string> options, string[] kinds)
		{
			// An iterator: none of this runs until the result is enumerated.
			if (package == null) yield break;
			// A missing Timeout becomes 0, which PackageDefinition.ActualTimeout turns into its
			// default; a non-numeric value throws.
			var definition = new PackageDefinition { Timeout = (int?) package.Attribute("Timeout") ?? 0 };
			// A missing attribute reads as null, so an absent Type makes an install step.
			definition.Steps.AddRange(package.Elements("Step").Select(s => PackageDefinitionDataManager.CreateStep(name => (string) s.Attribute(name))));
			var name = (string) package.Attribute("Name");
			// Path takes the package name; neither the definition nor the package gets an id here.
			yield return new Package { Name = name, Path = name, Definition = definition };
		}
	}
}
