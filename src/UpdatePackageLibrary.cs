/*
 * Fetches the package library XML from the subscription server and passes it to the package
 * library server. It runs every two hours, or every five minutes in QA mode or under a debugger.
 */
using System;
using System.Diagnostics;
using QuabeNix.ZALVOTODeploy.Library;
using QuabeNix.Service;
using QuabeNix.Subscription;

namespace QuabeNix.ZALVOTODeploy
{
    internal class UpdatePackageLibrary : ServiceThread
    {
        public UpdatePackageLibrary()
            : base(AppInfo.IsQAMode || Debugger.IsAttached ? TimeSpan.FromMinutes(5) : TimeSpan.FromHours(2), TimeSpan.FromSeconds(10))
        {
        }

        protected override void Execute()
        {
            // A failed fetch or update is dropped without logging and tried again only on the next
            // interval.
            try
            {
                var xml = SubscriptionServer.Current.GetXml("PackageLibrary", "");
                PackageLibraryServer.Current.Update(xml);
            }
            catch (Exception)
            {
            }
        }
    }
}
