/*
 * Every 8 hours, with a 25-minute value also passed to the base, removes old deployments and
 * deployment step output files through the two injected data managers.
 */
using QuabeNix.Service;
using System;

namespace QuabeNix.ZALVOTODeploy
{
	internal class DeploymentCleanup : ServiceThread
	{
		private readonly IDeploymentDataManager _deploymentDataManager;
		private readonly IDeploymentComputerStepDataManager _deploymentComputerStepDataManager;

		public DeploymentCleanup(IDeploymentDataManager deploymentDataManager, IDeploymentComputerStepDataManager deploymentComputerStepDataManager
			) : base(TimeSpan.FromHours(8), TimeSpan.FromMinutes(25))
		{
			_deploymentDataManager = deploymentDataManager;
			_deploymentComputerStepDataManager = deploymentComputerStepDataManager;
		}

		/// <summary>
		/// Main loop.
		/// </summary>
		protected override void Execute()
		{
			int days = DeploymentSettings.Current.CleanupDays;
			// A CleanupDays of zero or less skips deployment cleanup, but output-file cleanup
			// below still runs on every pass.
			if (days > 0)
			{
				_deploymentDataManager.Cleanup(days);
			}
			_deploymentComputerStepDataManager.CleanupOutputFiles();
		}
	}
}
