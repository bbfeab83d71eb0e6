/*
 * Background service thread, built with a 5-second interval, that starts inventory scans for
 * computers whose deployment run has ended. ComputerRunner.Execute calls Enqueue from its worker
 * thread. Execute drains the shared queue, keeps runners that want a scan, and starts one scan per
 * inventory scan profile. Nothing is queued or scanned unless the license is not free and the
 * sibling installation is both enterprise and compatible.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using QuabeNix.Containers;
using QuabeNix.Diagnostics;
using QuabeNix.Integration;
using QuabeNix.License;
using QuabeNix.ZALVOTODeploy.Integration;
using QuabeNix.Service;


namespace QuabeNix.ZALVOTODeploy.Deployments
{
    internal class ScanAfterDeploymentThread : ServiceThread
    {
        [NotNull]
        static readonly ConcurrentQueue<ComputerRunner> PendingComputers = new ConcurrentQueue<ComputerRunner>();


        public ScanAfterDeploymentThread() : base(TimeSpan.FromSeconds(5))
        {
        }


        /// <summary>
        /// A computer enqueued while the check fails is dropped, not kept for later.
        /// </summary>
        internal static void Enqueue(ComputerRunner computer)
        {
            if (GetCanExecute())
            {
                PendingComputers.Enqueue(computer);
            }
        }


        static bool GetCanExecute()
        {
            return ((AAProductLicense) ProductLicense.Current).IsNotFreeMode
                   && ((ZALVOTOSiblingInstallation) ZALVOTOInventoryInstallation.Current).IsEnterpriseMode
                   && ((ZALVOTOSiblingInstallation) ZALVOTOInventoryInstallation.Current).IsCompatibleMode;
        }


        protected override bool CanExecute()
        {
            return GetCanExecute();
        }

        protected override void Execute()
        {
            // Host names are de-duplicated within each profile's set. A failed scan for one
            // profile is logged, and the remaining groups still run.
            foreach (var group in PendingComputers.DequeueAll().Where(item => item.ActualScanAfterDeployment).GroupBy(item => item.ActualInventoryScanProfileId))
            {
                try
                {
                    InventoryScanProfileServer.Current.ScanComputers(group.Key, group.Select(item => item.ResolvedHostName.FullyQualifiedName).ToHashSet());
                }
                catch (Exception ex)
                {
                    Log.Current.Warning(ex, "Could not start Inventory scan");
                }
            }
        }
    }
}
