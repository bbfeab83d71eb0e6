using QuabeNix.Containers;
using QuabeNix.License;
using QuabeNix.ZALVOTODeploy.Integration;
using QuabeNix.Runner;
using QuabeNix.Service;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;

namespace QuabeNix.ZALVOTODeploy
{
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1711:IdentifiersShouldNotHaveIncorrectSuffix")]
	internal class NotifyRefreshDeploymentsThread : ServiceThread
	{
		/// <summary>
		/// Static so callers can enqueue without an instance; the queue is drained every two
		/// seconds.
		/// </summary>
		private static readonly ConcurrentQueue<TargetHostName> PendingComputers = new ConcurrentQueue<TargetHostName>();

		private bool _refreshAll;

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

			// With nothing queued and no refresh-all pending, nothing is sent.
			if (computers.IsEmpty() && !_refreshAll)
			{
				return;
			}

			// A refresh-all covers the dequeued computers, so they are not sent on their own.
			if (_refreshAll)
			{
				ZALVOTOInventoryServer.Current.PublishNotifyRefreshAll();
			}
			else
			{
				ZALVOTOInventoryServer.Current.PublishNotifyRefreshComputers(computers);
			}
			_refreshAll = false;
		}

		private void PropertyChangedOnPublished(object sender, PropertyChangedEventArgs e)
		{
			// Set only on a switch into enterprise mode, not on other licence changes.
			if (ProductLicense.Current.IsEnterpriseMode && e.HasProperty(AAProductLicense.IsEnterpriseModeProperty.Name))
			{
				_refreshAll = true;
			}
		}
	}
}
