/*
 * Runs the repository unused-files test when the warning is enabled and either a test was
 * requested or 30 minutes have passed since the last one. Both the pass period of 5 minutes and
 * this 30-minute spacing drop to 1 minute in testing or debug builds. Construction secures a newly
 * made default repository folder once, converts a local repository path to UNC in server mode,
 * hooks the test-request setting, and checks the folder's security.
 */
using QuabeNix.Protocol;
using QuabeNix.Service;
using System;

namespace QuabeNix.ZALVOTODeploy
{
	/// <summary>
	/// Handles automated repository test when running.
	/// </summary>
	internal sealed class RepositoryTestThread : ServiceThread
	{
		private static readonly TimeSpan _interval =
			AppInfo.IsTesting || AppInfo.IsDebug ? TimeSpan.FromMinutes(1) : TimeSpan.FromMinutes(5);

		private static readonly TimeSpan _testFilesInterval =
			AppInfo.IsTesting || AppInfo.IsDebug ? TimeSpan.FromMinutes(1) : TimeSpan.FromMinutes(30);

		/// <summary>
		/// MinValue makes the first enabled pass run the test at once, since the time elapsed since
		/// it exceeds either interval.
		/// </summary>
		private DateTime _lastUnusedCheck = DateTime.MinValue;

		public RepositoryTestThread() : base(_interval, TimeSpan.FromSeconds(30))
		{
			if (RepositorySettings.Current.ActualPath == RepositorySettings.DefaultPath)
			{
				// Created is set even when securing throws, so securing is attempted only once for
				// the default path.
				if (!RepositorySettings.Current.Created.HasValue)
				{
					try
					{
						Product.Server.Security.FileSystemSecurityManager.SecureRepositoryDirectoryOnCreation(RepositorySettings.Current.ExpandedPath);
					}
					catch (Exception x)
					{
						QuabeNix.Diagnostics.Log.Current.Warning(x);
					}
					RepositorySettings.Current.Created = DateTime.Now;
				}
			}

			EnsureUncInServerMode();
			RepositorySettings.Current.PropertyChanged.Published += RepositoryPropertyChanged;
			RepositorySettings.Current.InitializeFileDependant();
			Product.Server.Security.FileSystemSecurityManager.CheckRepositoryDirectorySecurity(RepositorySettings.Current.ActualPath);
		}

		private void EnsureUncInServerMode()
		{
			try
			{
				// The path is rewritten to UNC and saved only in server mode, for an existing
				// folder that is not already a UNC share; errors are logged and construction
				// continues.
				if (ProductProtocolServer.IsServerMode &&
					FileSystem.SafeDirectoryExists(RepositorySettings.Current.ExpandedPath) &&
					!FileSystem.IsUncSharePath(RepositorySettings.Current.ExpandedPath))
				{
					RepositorySettings.Current.Path = FileSystem.PathToUnc(RepositorySettings.Current.ExpandedPath);
					RepositorySettings.Current.Save();
				}
			}
			catch (Exception x)
			{
				QuabeNix.Diagnostics.Log.Current.Error(x);
			}
		}

		/// <summary>
		/// Main loop.
		/// </summary>
		protected override void Execute()
		{
			if (RepositorySettings.Current.EnableUnusedFilesWarning)
			{
				// A requested test runs regardless of the 30-minute spacing, and either way the
				// timestamp is reset to now.
				if (RepositorySettings.Current.IsUnusedFilesTest || _lastUnusedCheck.Elapsed() >= _testFilesInterval)
				{
					_lastUnusedCheck = DateTime.Now;
					RepositorySettings.Current.TestUnusedFiles();
				}
			}
		}

		private void RepositoryPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			// Setting IsUnusedFilesTest to true requests an early run; setting it to false does
			// not.
			if (e.HasProperty(RepositorySettings.IsUnusedFilesTestSetting.Property.Name) && RepositorySettings.Current.IsUnusedFilesTest)
			{
				RunImmediately();
			}
		}
	}
}
