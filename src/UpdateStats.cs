/*
 * Hourly thread that saves package counts and per-operating-system computer counts to the stats
 * server, at most once every seven days.
 */
using System;
using QuabeNix.Service;
using QuabeNix.Stats;

namespace QuabeNix.ZALVOTODeploy
{
    internal class UpdateStats : ServiceThread
    {
        private readonly IDeploymentComputerDataManager _deploymentComputerDataManager;

        public UpdateStats(IDeploymentComputerDataManager deploymentComputerDataManager)
            : base(TimeSpan.FromHours(1), TimeSpan.FromMinutes(5))
        {
            _deploymentComputerDataManager = deploymentComputerDataManager;
        }

        /// <summary>
        /// Held in memory only and starting at the default DateTime, so the first Execute after a
        /// service start always saves.
        /// </summary>
        private DateTime LastRun;

        protected override void Execute()
        {
            // Because checks run hourly, a save happens on the first check after more than seven
            // days have passed.
            if (LastRun.Elapsed().TotalDays <= 7)
                return;

            LastRun = DateTime.Now;
            StatsServer.Current.Save("PT", DateTime.Now, Packages.Package.GetCountLocal(), Packages.Package.GetCountLibrary(), Packages.Package.GetCountAutoDownload());

            foreach (var row in _deploymentComputerDataManager.GetOsStats())
            {
                var count = row["Count"].Reflect().AsInt();
                // Rows with zero or negative counts are skipped.
                if (count > 0)
                    StatsServer.Current.Save("OS", DateTime.Now, row["Version"].AsString(), row["Architecture"].Reflect().AsInt(), row["Type"].Reflect().AsInt(), count);
            }
        }
    }
}
