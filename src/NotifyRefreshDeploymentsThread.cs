/*
 * Batches refresh notifications to the inventory server every two seconds. Callers queue computers
 * through the static Enqueue, and a switch into enterprise mode sets a refresh-all flag. Each run
 * drains and deduplicates the queue and publishes either one refresh-all or one refresh of the
 * queued computers; an empty run with no flag publishes nothing.
 */
using QuabeNix.Containers;
using QuabeNix.License;
using QuabeNix.ZALVOTODeploy.Integration;
using QuabeNix.Runner;
using QuabeNix.Service;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Threading;

namespace QuabeNix.ZALVOTODeploy
{
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1711:IdentifiersShouldNotHaveIncorrectSuffix")]
	internal class NotifyRefreshDeploymentsThread : ServiceThread
	{
		/// <summary>
		/// Static, so Enqueue works without an instance and all callers share one queue.
		/// </summary>
		private static readonly ConcurrentQueue<TargetHostName> PendingComputers = new ConcurrentQueue<TargetHostName>();

		/// <summary>
		/// A value of 1 means a refresh-all is pending and 0 means none; it is only changed through
		/// Interlocked.
		/// </summary>
		private int _refreshAll;

		public NotifyRefreshDeploymentsThread() : base(TimeSpan.FromSeconds(2))
		{
			ProductLicense.Current.PropertyChanged.Published += PropertyChangedOnPublished;
		}

		public static void Enqueue(TargetHostName computer)
		{
			PendingComputers.Enqueue(computer);
		}

		protected override void Execute()
		{
			TargetHostName[] computers = PendingComputers.DequeueAll().Distinct().ToArray();
			// Read and cleared at once, so a refresh-all requested while this runs is kept for the next run.
			bool refreshAll = Interlocked.Exchange(ref _refreshAll, 0) == 1;

			if (computers.IsEmpty() && !refreshAll)
			{
				return;
			}

			// A refresh-all replaces the per-computer notice, so computers drained in the same run
			// are not sent separately.
			if (refreshAll)
			{
				ZALVOTOInventoryServer.Current.PublishNotifyRefreshAll();
			}
			else
			{
				ZALVOTOInventoryServer.Current.PublishNotifyRefreshComputers(computers);
			}
		}

		private void PropertyChangedOnPublished(object sender, PropertyChangedEventArgs e)
		{
			// Acts only when IsEnterpriseMode is reported as changed and the license is now in
			// enterprise mode; leaving enterprise mode sets nothing.
			if (ProductLicense.Current.IsEnterpriseMode && e.HasProperty(AAProductLicense.IsEnterpriseModeProperty.Name))
			{
				Interlocked.Exchange(ref _refreshAll, 1);
			}
		}
	}
}
