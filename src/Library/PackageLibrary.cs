/*
 * Loads a package library catalogue from XML into the LibraryPackages and LibraryPackageVersions
 * tables, then makes sure every version has a package definition. Update upserts everything in one
 * transaction and, after the commit, runs SchemaUpgrade_MissingLibraryPackageDefinitions. That
 * pass builds a one-step install definition for each version that still lacks one and links it
 * back. It picks only versions with a null PackageDefinitionId, so running it again skips versions
 * already handled.
 */
using System;
using System.Data;
using System.Xml.Linq;
using QuabeNix.Data;
using QuabeNix.ZALVOTODeploy.Packages;

namespace QuabeNix.ZALVOTODeploy.Library
{
	[Serializable] public sealed class LibraryPackageVersionId : TypedId { public LibraryPackageVersionId(int value) : base(value) { } }

	public sealed class LibraryPackageVersionDataManager
	{
		public static LibraryPackageVersionDataManager Current { get; } = new LibraryPackageVersionDataManager();

		// Gives each library version without a definition one install step that runs its download.
		public void SchemaUpgrade_MissingLibraryPackageDefinitions()
		{
			using (var db = DatabaseManager.Current.Connect())
			{
				foreach (DataRow row in db.Query(@"select v.LibraryPackageVersionId, v.Version, v.DownloadUrl, p.Name from LibraryPackageVersions v
					join LibraryPackages p on p.LibraryPackageId = v.LibraryPackageId where v.PackageDefinitionId is null").Rows)
				{
					var definition = new PackageDefinition();
					// Name "Tool" and Version "2.1" give the title "Tool 2.1"; a DBNull
					// DownloadUrl becomes a null FilePath through the as cast.
					definition.Steps.Add(new InstallStep { Title = row["Name"] + " " + row["Version"], FilePath = row["DownloadUrl"] as string });
					// Insert fills definition.Id, which the update below stores on the version
					// row.
					PackageDefinitionDataManager.Current.Insert(db, definition);
					db.Execute("update LibraryPackageVersions set PackageDefinitionId = @1 where LibraryPackageVersionId = @0",
						row.Get<LibraryPackageVersionId>("LibraryPackageVersionId"), definition.Id);
					// Published only after the version row points at the new definition.
					PackageDefinition.Inserted.Publish(definition);
				}
			}
		}
	}

	public sealed class PackageLibraryServer
	{
		public static PackageLibraryServer Current { get; } = new PackageLibraryServer();

		// <PackageLibrary><Package Id=".." Name=".."><Version Id=".." Version=".." Released="yyyy-MM-dd"><DownloadUrl>..</DownloadUrl>
		// </Version></Package></PackageLibrary>; DownloadUrl is an element, as the agent's version query reads it.
		public void Update(XElement xml)
		{
			using (var db = DatabaseManager.Current.Connect())
			using (var transaction = db.BeginTransaction())
			{
				foreach (var package in xml.Elements("Package"))
				{
					// The explicit int cast throws when the Id attribute is missing, which aborts
					// the whole transaction.
					var packageId = (int) package.Attribute("Id");
					db.Execute("insert into LibraryPackages (LibraryPackageId, Name) values (@0, @1) on conflict(LibraryPackageId) do update set Name = excluded.Name",
						packageId, (string) package.Attribute("Name"));
					// The conflict branch leaves Created untouched, so a version keeps its
					// first-seen time, which AutoDownloadApproval measures its delay from.
					foreach (var version in package.Elements("Version"))
						db.Execute(@"insert into LibraryPackageVersions (LibraryPackageVersionId, LibraryPackageId, Version, Released, DownloadUrl, Created)
							values (@0, @1, @2, @3, @4, @5) on conflict(LibraryPackageVersionId) do update set LibraryPackageId = excluded.LibraryPackageId,
							Version = excluded.Version, Released = excluded.Released, DownloadUrl = excluded.DownloadUrl",
							(int) version.Attribute("Id"), packageId, (string) version.Attribute("Version"), (string) version.Attribute("Released"),
							(string) version.Element("DownloadUrl"), DateTime.Now);
				}
				// Committed before the definition pass, so the new rows are visible to the
				// separate connection that pass opens.
				transaction.Commit();
			}
			LibraryPackageVersionDataManager.Current.SchemaUpgrade_MissingLibraryPackageDefinitions();
		}
	}
}
