/*
 * Defines the deploy database as SQLite statements and provides one-call query helpers.
 * DeploySchema supplies CREATE ... IF NOT EXISTS statements for every table and index, and by
 * default keeps the file Deploy.db in DataFolder. DeployDb opens a fresh connection from
 * DatabaseManager.Current for each call, runs one statement and disposes the connection. Its row
 * extensions read columns by name into typed values, turning missing columns and nulls into
 * defaults for plain value types. Tables link only by id columns, so code that deletes rows must
 * remove child rows itself.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;
using QuabeNix.Database;

namespace QuabeNix.ZALVOTODeploy
{
	internal sealed class DeploySchema : DatabaseSchema
	{
		/// <summary>
		/// Uses Deploy.db in DataFolder, without encryption.
		/// </summary>
		public DeploySchema() : this(Path.Combine(DataFolder, "Deploy.db"), DatabaseEncryptionMethod.None)
		{
		}

		public DeploySchema(string dbPath, DatabaseEncryptionMethod encryption) : base(dbPath)
		{
		}

		/// <summary>
		/// A ZALVOTO Deploy subfolder of AppInfo.Entry.CompanyCommonAppDataFolder.
		/// </summary>
		internal static string DataFolder => Path.Combine(AppInfo.Entry.CompanyCommonAppDataFolder, "ZALVOTO Deploy");

		/// <summary>
		/// Every statement uses IF NOT EXISTS, so running the list against an existing file adds
		/// only missing tables and indexes and never alters a table that is already there; a column
		/// added here does not reach a database that already has the table. Name columns use
		/// NOCASE, so a lookup for 'pc1' finds 'PC1'. The UNIQUE key on OsStats lets UpdateOsStats
		/// insert-or-ignore a row before it increments the count.
		/// </summary>
		public override IEnumerable<string> Statements => Tables;

		// Statuses are the enums' numbers; dates are local 'yyyy-MM-dd HH:mm:ss' text.
		static readonly string[] Tables =
		{
			"CREATE TABLE IF NOT EXISTS Deployments (DeploymentId INTEGER PRIMARY KEY, PackageId INTEGER, PackageDefinitionId INTEGER, PackageName TEXT, PackagePath TEXT, ScheduleId INTEGER, CredentialsId INTEGER, Status INTEGER NOT NULL DEFAULT 1, Created DATETIME NOT NULL DEFAULT (datetime('now', 'localtime')), Started DATETIME, Ended DATETIME, ScanAfterDeployment BOOLEAN, InventoryScanProfileId INTEGER, CopyMode INTEGER NOT NULL DEFAULT 0, IgnoreTargetFilters BOOLEAN NOT NULL DEFAULT 0, UseZALVOTOInventoryUser BOOLEAN NOT NULL DEFAULT 0, SendNotify BOOLEAN NOT NULL DEFAULT 0, OfflineStatusId INTEGER)",
			"CREATE TABLE IF NOT EXISTS DeploymentComputers (DeploymentComputerId INTEGER PRIMARY KEY, DeploymentId INTEGER NOT NULL, Name TEXT NOT NULL COLLATE NOCASE, HostName TEXT COLLATE NOCASE, Status INTEGER NOT NULL DEFAULT 1, Error TEXT, Started DATETIME, Ended DATETIME, ErrorStepId INTEGER, DeploymentUser TEXT, StartStepId INTEGER, Prioritized DATETIME)",
			"CREATE INDEX IF NOT EXISTS DeploymentComputers_DeploymentId ON DeploymentComputers (DeploymentId)",
			"CREATE TABLE IF NOT EXISTS DeploymentComputerSteps (DeploymentComputerStepId INTEGER PRIMARY KEY, DeploymentComputerId INTEGER NOT NULL, Number TEXT, Title TEXT, ReturnCode INTEGER, Started DATETIME, Finished DATETIME, Error TEXT, IsFailed BOOLEAN, OutputFile TEXT, CopyBytesPerSecond INTEGER, CopyPercent INTEGER, Note TEXT, NestedPackageId INTEGER, RunAs INTEGER, StepRan BOOLEAN)",
			"CREATE INDEX IF NOT EXISTS DeploymentComputerSteps_DeploymentComputerId ON DeploymentComputerSteps (DeploymentComputerId)",
			"CREATE TABLE IF NOT EXISTS DeploymentNestedPackages (DeploymentNestedPackageId INTEGER PRIMARY KEY, DeploymentId INTEGER NOT NULL, PackageId INTEGER NOT NULL)",
			"CREATE TABLE IF NOT EXISTS Schedules (ScheduleId INTEGER PRIMARY KEY, Name TEXT, IsEnabled BOOLEAN NOT NULL DEFAULT 1, LastError TEXT, CredentialsId INTEGER, OfflineStatusId INTEGER, DeploymentTimeout INTEGER, SendNotify BOOLEAN NOT NULL DEFAULT 0, SendNotifyType TEXT)",
			"CREATE TABLE IF NOT EXISTS ScheduleTriggers (ScheduleTriggerId INTEGER PRIMARY KEY, ScheduleId INTEGER NOT NULL, Type TEXT NOT NULL DEFAULT 'Time', StartTime DATETIME, RepeatMinutes INTEGER, WindowStart TEXT, WindowEnd TEXT)",
			"CREATE TABLE IF NOT EXISTS SchedulePackages (SchedulePackageId INTEGER PRIMARY KEY, ScheduleId INTEGER NOT NULL, PackageId INTEGER NOT NULL)",
			"CREATE TABLE IF NOT EXISTS ScheduleTargets (ScheduleTargetId INTEGER PRIMARY KEY, ScheduleId INTEGER NOT NULL, Name TEXT NOT NULL)",
			"CREATE TABLE IF NOT EXISTS ScheduleComputers (ScheduleComputerId INTEGER PRIMARY KEY, ScheduleId INTEGER NOT NULL, PackageId INTEGER NOT NULL, Name TEXT NOT NULL COLLATE NOCASE, SuccessCount INTEGER NOT NULL DEFAULT 0, FailCount INTEGER NOT NULL DEFAULT 0)",
			"CREATE TABLE IF NOT EXISTS OfflineStatus (OfflineStatusId INTEGER PRIMARY KEY, UsePing BOOLEAN NOT NULL DEFAULT 0, TryWol BOOLEAN NOT NULL DEFAULT 0, Retry BOOLEAN NOT NULL DEFAULT 0)",
			"CREATE TABLE IF NOT EXISTS RetryQueueComputers (RetryQueueComputerId INTEGER PRIMARY KEY, Name TEXT NOT NULL UNIQUE COLLATE NOCASE, LastTry DATETIME)",
			"CREATE TABLE IF NOT EXISTS RetryQueuePackages (RetryQueuePackageId INTEGER PRIMARY KEY, RetryQueueComputerId INTEGER NOT NULL, PackageId INTEGER NOT NULL, Created DATETIME NOT NULL DEFAULT (datetime('now', 'localtime')), IsRunning BOOLEAN NOT NULL DEFAULT 0)",
			"CREATE TABLE IF NOT EXISTS TargetFilters (TargetFilterId INTEGER PRIMARY KEY, Pattern TEXT NOT NULL, IsInclude BOOLEAN NOT NULL DEFAULT 0)",
			"CREATE TABLE IF NOT EXISTS Credentials (CredentialsId INTEGER PRIMARY KEY, UserName TEXT, Password TEXT, IsDefault BOOLEAN NOT NULL DEFAULT 0)",
			"CREATE TABLE IF NOT EXISTS OsStats (OsStatId INTEGER PRIMARY KEY, Version TEXT NOT NULL, Architecture INTEGER NOT NULL, Type INTEGER NOT NULL, Count INTEGER NOT NULL DEFAULT 0, UNIQUE (Version, Architecture, Type))",
			"CREATE TABLE IF NOT EXISTS UnusedFiles (UnusedFileId INTEGER PRIMARY KEY, Path TEXT NOT NULL)",
			"CREATE TABLE IF NOT EXISTS Packages (PackageId INTEGER PRIMARY KEY, Name TEXT NOT NULL, Path TEXT, PackageDefinitionId INTEGER, LibraryPackageId INTEGER, LibraryPackageVersionId INTEGER, IsAutoDownload INTEGER NOT NULL DEFAULT 0)",
			"CREATE TABLE IF NOT EXISTS PackageDefinitions (PackageDefinitionId INTEGER PRIMARY KEY, Timeout INTEGER, CopyMode INTEGER NOT NULL DEFAULT 0, ScanAfterDeployment INTEGER NOT NULL DEFAULT 0, InventoryScanProfileId INTEGER, RunAs INTEGER, HasBeenModified INTEGER NOT NULL DEFAULT 0)",
			"CREATE TABLE IF NOT EXISTS PackageSteps (PackageStepId INTEGER PRIMARY KEY, PackageDefinitionId INTEGER NOT NULL, Position INTEGER NOT NULL DEFAULT 0, Type TEXT NOT NULL DEFAULT 'Install', Title TEXT, FilePath TEXT, CommandText TEXT, TargetPackageDefinitionId INTEGER)",
			"CREATE TABLE IF NOT EXISTS PackageConditions (PackageConditionId INTEGER PRIMARY KEY, PackageDefinitionId INTEGER NOT NULL, ConditionMode INTEGER NOT NULL DEFAULT 0, InventoryCollectionId INTEGER)",
			"CREATE TABLE IF NOT EXISTS LibraryPackages (LibraryPackageId INTEGER PRIMARY KEY, Name TEXT NOT NULL)",
			"CREATE TABLE IF NOT EXISTS LibraryPackageVersions (LibraryPackageVersionId INTEGER PRIMARY KEY, LibraryPackageId INTEGER NOT NULL, Version TEXT, Released TEXT, DownloadUrl TEXT, PackageDefinitionId INTEGER, Created DATETIME)",
			"CREATE TABLE IF NOT EXISTS ConsoleUsers (Name TEXT PRIMARY KEY COLLATE NOCASE, IsGroup INTEGER NOT NULL DEFAULT 0, Role TEXT)",
		};
	}

	// One-call helpers over DatabaseManager.Current and typed reads of query rows.
	internal static class DeployDb
	{
		/// <summary>
		/// Opens a connection for this one statement and returns the count it reports;
		/// SetDeploymentAsRunning compares that count with zero to learn whether its guarded update
		/// changed a row.
		/// </summary>
		internal static int Execute(string sql, params object[] args)
		{
			using (SqliteConnection db = DatabaseManager.Current.Connect())
			{
				return db.Execute(sql, args);
			}
		}

		internal static T Value<T>(string sql, params object[] args)
		{
			using (SqliteConnection db = DatabaseManager.Current.Connect())
			{
				return db.QueryValue<T>(sql, args);
			}
		}

		/// <summary>
		/// The rows are materialized into a list while the connection is open, so callers can read
		/// them after it is disposed.
		/// </summary>
		internal static List<DataRow> Rows(string sql, params object[] args)
		{
			using (SqliteConnection db = DatabaseManager.Current.Connect())
			{
				return db.QueryRows(sql, args);
			}
		}

		/// <summary>
		/// Turns the DataTable that Query returns into a list of rows. The caller's connection
		/// stays open, so several reads can share one transaction.
		/// </summary>
		internal static List<DataRow> QueryRows(this SqliteConnection db, string sql, params object[] args) => db.Query(sql, args).Rows.Cast<DataRow>().ToList();

		/// <summary>
		/// A column missing from the result reads as null instead of throwing, so a query can
		/// select only some columns; for example, Get&lt;bool&gt;("IgnoreTargetFilters") on a row
		/// without that column gives false.
		/// </summary>
		internal static T Get<T>(this DataRow row, string column) => (T) Convert(row.Table.Columns.Contains(column) ? row[column] : null, typeof(T));

		/// <summary>
		/// Null or DBNull becomes the type's default only for non-nullable value types: 0 for int,
		/// false for bool, and 0 for an enum even when 0 names no member. Everything else,
		/// including nullable types and typed ids, goes through DbValue.To.
		/// </summary>
		static object Convert(object value, Type type) =>
			(value == null || value is DBNull) && type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : DbValue.To(value, type);
	}
}
