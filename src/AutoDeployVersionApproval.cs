/*
 * Runs package auto-download approval through PackageServer on a one-minute period. It also
 * requests an early run when a package definition is inserted or updated, or when the approval
 * mode or delayed-approval time span default setting changes. Construction also runs the schema
 * upgrade for missing library package definitions once.
 */
using QuabeNix.ZALVOTODeploy.Library;
using QuabeNix.ZALVOTODeploy.Packages;
using QuabeNix.NetLib;
using QuabeNix.Service;
using System;

namespace QuabeNix.ZALVOTODeploy
{
	/// <summary>
	/// Auto deploy version approval.
	/// </summary>
	internal class AutoDeployVersionApproval : ServiceThread
	{
		public AutoDeployVersionApproval() : base(TimeSpan.FromMinutes(1))
		{
			PackageDefinition.Inserted.Published += (item) => { RunImmediately(); };
			PackageDefinition.Updated.Published += (item) => { RunImmediately(); };
			AutoDeployDefaultSettings.Current.PropertyChanged.Published += AutoDeployDefaultSettingsOnPropertyChanged;
			LibraryPackageVersionDataManager.Current.SchemaUpgrade_MissingLibraryPackageDefinitions();
		}

		protected override void Execute()
		{
			// IsRunning is passed as a callback rather than a value, so the approval work reads
			// the thread's current running state each time it checks.
			PackageServer.Current.AutoDownloadApproval(() => IsRunning);
		}

		private void AutoDeployDefaultSettingsOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			// Only these two approval settings request an early run; other default-setting changes
			// wait for the next one-minute pass.
			if (e.HasProperty(AutoDeployDefaultSettings.ApprovalModeSetting.Property,
				AutoDeployDefaultSettings.DelayedApprovalTimeSpanSetting.Property))
			{
				RunImmediately();
			}
		}
	}
}
