namespace QuabeNix.ZALVOTODeploy
{
	internal sealed partial class DeploySchema
	{
		static readonly string[] PackageTables =
		{
			"CREATE TABLE IF NOT EXISTS Packages (PackageId INTEGER PRIMARY KEY, Name TEXT NOT NULL, Path TEXT, PackageDefinitionId INTEGER, LibraryPackageId INTEGER, LibraryPackageVersionId INTEGER, IsAutoDownload INTEGER NOT NULL DEFAULT 0)",
			"CREATE TABLE IF NOT EXISTS PackageDefinitions (PackageDefinitionId INTEGER PRIMARY KEY, Timeout INTEGER, CopyMode INTEGER NOT NULL DEFAULT 0, ScanAfterDeployment INTEGER NOT NULL DEFAULT 0, InventoryScanProfileId INTEGER, RunAs INTEGER, HasBeenModified INTEGER NOT NULL DEFAULT 0)",
			"CREATE TABLE IF NOT EXISTS PackageSteps (PackageStepId INTEGER PRIMARY KEY, PackageDefinitionId INTEGER NOT NULL, Position INTEGER NOT NULL DEFAULT 0, Type TEXT NOT NULL DEFAULT 'Install', Title TEXT, FilePath TEXT, CommandText TEXT, TargetPackageDefinitionId INTEGER)",
			"CREATE TABLE IF NOT EXISTS PackageConditions (PackageConditionId INTEGER PRIMARY KEY, PackageDefinitionId INTEGER NOT NULL, ConditionMode INTEGER NOT NULL DEFAULT 0, InventoryCollectionId INTEGER)",
			"CREATE TABLE IF NOT EXISTS LibraryPackages (LibraryPackageId INTEGER PRIMARY KEY, Name TEXT NOT NULL)",
			"CREATE TABLE IF NOT EXISTS LibraryPackageVersions (LibraryPackageVersionId INTEGER PRIMARY KEY, LibraryPackageId INTEGER NOT NULL, Version TEXT, Released TEXT, DownloadUrl TEXT, PackageDefinitionId INTEGER, Created DATETIME)",
			"CREATE TABLE IF NOT EXISTS ConsoleUsers (Name TEXT PRIMARY KEY COLLATE NOCASE, IsGroup INTEGER NOT NULL DEFAULT 0, Role TEXT)",
		};
	}
}
