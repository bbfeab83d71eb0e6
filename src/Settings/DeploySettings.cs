/*
 * Defines the deployment program's settings classes on SettingsBase. Each property reads through
 * Get, which is handed a fallback value, and writes through Set. RepositorySettings also resolves
 * the repository folder: an empty Path falls back to DefaultPath, and ExpandedPath expands
 * environment variables in the result. TestUnusedFiles walks that folder and rewrites the
 * UnusedFiles table with the files no package step refers to. Properties with only a getter cannot
 * be changed through these classes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;
using QuabeNix.Runner;

namespace QuabeNix.ZALVOTODeploy.Settings
{
}

namespace QuabeNix.ZALVOTODeploy.Audit
{
}

namespace QuabeNix.ZALVOTODeploy
{
	public enum AutoDeployApprovalMode
	{
		Immediate,
		Delayed,
		Manual
	}

	public sealed class AutoDeployDefaultSettings : SettingsBase<AutoDeployDefaultSettings>
	{
		public static Setting ApprovalModeSetting { get; } = new Setting(nameof(ApprovalMode));
		public static Setting DelayedApprovalTimeSpanSetting { get; } = new Setting(nameof(DelayedApprovalTimeSpan));
		/// <summary>
		/// Get is passed Manual here, and seven days for DelayedApprovalTimeSpan below, as the
		/// fallback values.
		/// </summary>
		public AutoDeployApprovalMode ApprovalMode { get => Get(AutoDeployApprovalMode.Manual); set => Set(value); }
		public TimeSpan DelayedApprovalTimeSpan { get => Get(TimeSpan.FromDays(7)); set => Set(value); }
	}

	public sealed class DatabaseBackupSettings : SettingsBase<DatabaseBackupSettings>
	{
	}

	public sealed class DeploymentSettings : SettingsBase<DeploymentSettings>
	{
		public static string TargetServiceName { get; } = "ZALVOTODeployTarget";
		public int CleanupDays { get => Get(30); set => Set(value); }
		/// <summary>
		/// 1024 * 1024 is 1,048,576; like RetryQueueDays, this property has no setter here.
		/// </summary>
		public int MaxStepOutputSize => Get(1024 * 1024);
		public TimeSpan WaitForWakeOnline { get => Get(TimeSpan.FromMinutes(5)); set => Set(value); }
		public int RetryQueueDays => Get(7);
	}

	public sealed class PerformanceSettings : SettingsBase<PerformanceSettings>
	{
		public static SettingProperty ActualCopyModeProperty { get; } = new SettingProperty("ActualCopyMode");
		public int MaxDeploymentThreads { get => Get(10); set => Set(value); }
		public int MaxServerThreads { get => Get(100); set => Set(value); }
		public int BandwidthLimitPercent => Get(100);
	}

	public sealed class RepositorySettings : SettingsBase<RepositorySettings>
	{
		public static string DefaultPath => System.IO.Path.Combine(DeploySchema.DataFolder, "Repository");
		public static SettingProperty ExpandedPathProperty { get; } = new SettingProperty(nameof(ExpandedPath));
		public static Setting IsUnusedFilesTestSetting { get; } = new Setting(nameof(IsUnusedFilesTest));

		public string Path
		{
			get => Get<string>(null);
			set
			{
				// ExpandedPath is derived from Path, so its listeners are told about the change
				// right after the new value is stored.
				Set(value);
				PropertyChanged.Publish(this, nameof(ExpandedPath));
			}
		}

		/// <summary>
		/// A null or empty Path falls back to DefaultPath, the Repository folder under
		/// DeploySchema.DataFolder.
		/// </summary>
		public string ActualPath => Path.IsEmpty() ? DefaultPath : Path;
		/// <summary>
		/// Variables are expanded on every read: %TEMP%\Repo becomes the current temp folder plus
		/// Repo, and names that are not defined stay as written.
		/// </summary>
		public string ExpandedPath => Environment.ExpandEnvironmentVariables(ActualPath);
		public DateTime? Created { get => Get<DateTime?>(null); set => Set(value); }
		public bool EnableUnusedFilesWarning => Get(true);
		public bool IsUnusedFilesTest { get => Get(false); set => Set(value); }

		// Every setter writes its row at once, so there is nothing left to save.
		public void Save()
		{
		}

		/// <summary>
		/// CreateDirectory also makes any missing parent folders and does nothing when the folder
		/// already exists.
		/// </summary>
		public void InitializeFileDependant() => Directory.CreateDirectory(ExpandedPath);

		// Files under the repository that no package step uses (the step's path or a folder above the file) go to UnusedFiles.
		public void TestUnusedFiles()
		{
			// The request flag is cleared before the scan, so it stays cleared even if the scan
			// later throws; the scan runs whether or not the flag was set.
			if (IsUnusedFilesTest)
			{
				IsUnusedFilesTest = false;
			}
			string root = ExpandedPath;
			// A missing repository returns before the delete, leaving the previous UnusedFiles
			// list in place.
			if (!Directory.Exists(root))
			{
				return;
			}
			// Step paths are expanded as the file details expand them ($(Repository) and other variables).
			List<string> used = FileDetail.FileDetail.GetAllFilesInUse()
				.Select(detail => System.IO.Path.GetFullPath(System.IO.Path.Combine(root, detail.GetExpandedFilePath())).TrimEnd('/', '\\'))
				.ToList();
			using (SqliteConnection db = DatabaseManager.Current.Connect())
			{
				db.Execute("delete from UnusedFiles");
				// GetFullPath puts each file in the same normalized form as the used paths, so the
				// comparison below lines up.
				foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories).Select(System.IO.Path.GetFullPath))
				{
					// A file counts as used when it equals a used path or lies beneath it. The
					// separator is added so that a used folder C:\Repo\App covers
					// C:\Repo\App\a.zip but not C:\Repo\AppData\a.zip, and case is ignored.
					if (!used.Any(item => file.Equals(item, StringComparison.OrdinalIgnoreCase) || file.StartsWith(item + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
					{
						db.Insert("UnusedFiles", "Path", file);
					}
				}
			}
		}
	}

	public sealed class TargetServiceSettings : ITargetServiceSettings
	{
	}
}
