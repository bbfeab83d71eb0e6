/*
 * Every pass runs database cleanup and then tries to restore a backed-up enterprise license in
 * place of an expired backup-mode trial. The base receives a 15-minute period and the same
 * 15-minute _delay. When a restore happens, it fetches the package library XML from the
 * subscription server and applies it.
 */
using System;
using QuabeNix.Data;
using QuabeNix.License;
using QuabeNix.ZALVOTODeploy.Library;
using QuabeNix.Preferences;
using QuabeNix.Service;
using QuabeNix.Subscription;
using QuabeNix.Diagnostics;

namespace QuabeNix.ZALVOTODeploy
{
	/// <summary>
	/// Database cleaner.
	/// </summary>
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses")]
	internal class DatabaseCleanupThread : ServiceThread
	{
		private static readonly TimeSpan _delay = TimeSpan.FromMinutes(15);

		/// <summary>
		/// Constructor.
		/// </summary>
		public DatabaseCleanupThread() : base(TimeSpan.FromMinutes(15), _delay)
		{
			Packages.PackageStepId test = null;
			Packages.PackageStep.Open(test);
			Packages.PackageStep.Open(test);
			Packages.PackageStep.Open(test);
			Packages.PackageStep.Open(test);
			RepositorySettings.Current.AsString();
			DatabaseBackupSettings.Current.AsString();
		}

		/// <summary>
		/// Main loop.
		/// </summary>
		protected override void Execute()
		{
			try
			{
				// A cleanup failure is only logged as a warning, so the license check below still
				// runs in the same pass.
				DatabaseManager.Current.Cleanup();
			}
			catch (Exception x)
			{
				Log.Current.Warning(x);
			}

			RestoreProLicense();
		}

		private void RestoreProLicense()
		{
			var current = ProductLicense.Current;

			// All of these must hold: an expired trial in Backup mode whose license Id differs
			// from its CustomerId, and the CustomerId is not empty.
			if (current.IsTrial && current.Mode == AALicenseMode.Backup && current.IsExpired
				&& current.License.Id != current.License.CustomerId && current.License.CustomerId != Guid.Empty)
			{
				AALicense backed = current.GetBackedUpLicense();

				// The backup is restored only if it is valid, enterprise, and carries the same
				// email as the current license; otherwise nothing changes.
				if (backed.IsValid && backed.IsEnterprise && backed.Email == current.Email)
				{
					current.RestoreLicense();

					// Refresh library
					var xml = SubscriptionServer.Current.GetXml("PackageLibrary", "");
					PackageLibraryServer.Current.Update(xml);
				}
			}
		}
	}
}
