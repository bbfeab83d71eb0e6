/*
 * Entry point of the deploy service. The static constructor initializes program info, then
 * registers service threads and service factories in DeployProgramInfo.Root, plus a heartbeat
 * command in QA mode. Main either runs the agent deploy service inside an app domain until its
 * session closes, or starts the server under the service control manager. If that start fails, it
 * runs the server from the command line instead.
 */
using QuabeNix.ZALVOTODeploy.Deployments;
using QuabeNix.ZALVOTODeploy.Deployments.Agent;
using QuabeNix.ZALVOTODeploy.Integration;
using QuabeNix.ZALVOTODeploy.Library;
using QuabeNix.ZALVOTODeploy.Packages;
using QuabeNix.ZALVOTODeploy.QA;
using QuabeNix.ZALVOTODeploy.QA.Heartbeat;
using QuabeNix.ZALVOTODeploy.Tools;
using QuabeNix.Data;
using QuabeNix.Diagnostics;
using QuabeNix.FileDetail;
using QuabeNix.License;
using QuabeNix.Performance;
using QuabeNix.QA;
using QuabeNix.RBAC;
using QuabeNix.Runner;
using QuabeNix.Server;
using QuabeNix.Service;
using QuabeNix.Threading;
using System;

namespace QuabeNix.ZALVOTODeploy
{
	internal static class Program
	{
		static Program()
		{
			// This runs ahead of every Info.Register call below, each of which reads
			// DeployProgramInfo.Root.
			ProgramInfo.Initialize<DeployProgramInfo>(true);

			Info.Register<ServiceThread, AutoDeployVersionApproval>();
			Info.Register<ServiceThread, DatabaseCleanupThread>();
			Info.Register<ServiceThread, ScanAfterDeploymentThread>();
			Info.Register<ServiceThread, FileDetailsRefresh>();
			Info.Register<ServiceThread, NotifyRefreshDeploymentsThread>();
			Info.Register<ServiceThread, RepositoryTestThread>();
			Info.Register<ServiceThread, RetryQueue>();
			Info.Register<ServiceThread, SpiceworksCacheThread>();
			Info.Register<ServiceThread, UpdateConsoleUserNames>();
			Info.Register<ServiceThread, UpdatePackageLibrary>();
			Info.Register<IPackageStepService>(() => new PackageStepConverter());
			Info.Register<ITargetHostNameService>(() => new TargetHostNameService());
			Info.Register<ILicenseInfoService>(() => ProductLicense.Current);
			Info.Register<IPackageDefinitionRepository>(() => PackageDefinitionDataManager.Current);
			// The four dependencies are resolved only when this factory runs, so they come from
			// the registrations made here.
			Info.Register<DeployWorkLoadStrategy>(() => new DeployWorkLoadStrategy(Info.Resolve<ILicenseInfoService>(),
				Info.Resolve<ITargetHostNameService>(), Info.Resolve<IPackageDefinitionRepository>(), Info.Resolve<IPackageStepService>()));
			Info.Register<IRBACStateIntegrationRequestService>(() => ZALVOTOInventoryDatabase.Current);
			Info.Register<ISummaryConfigWriter>(() => new OnDemand<DeploySummaryConfigWriter>().GetOrCreate());
			Info.Register<IPerformanceSnapshotProvider>(() => new OnDemand<DeployPerformanceSnapshotProvider>().GetOrCreate());
			Info.Register<ITargetServiceSettings, TargetServiceSettings>();

			// The common service threads are added after the deploy-specific registrations above.
			ProductService.RegisterCommonServiceThreads(Info);

			if (AppInfo.IsQAMode)
			{
				Info.Register<QAServiceCommand, SetHeartbeatCommand>();
			}
		}

		public static IDeployProgramInfo Info => DeployProgramInfo.Root;

		private static int Main()
		{
			// First check to see if we are being launched as the agent's deploy service appdomain
			if (QuabeNix.Integration.AppDomainIntegration.IsCurrentAppDomain)
			{
				try
				{
					// The host closes the session to end the domain.
					var service = new AgentDeployService();
					service.Start();
					service.Session.Closed.Wait();
					return 0;
				}
				catch (Exception x)
				{
					// Any failure of the agent service is written to an error file, and the value
					// returned by that call becomes the exit code.
					return QuabeNix.Integration.AppDomainIntegration.WriteErrorFile(x);
				}
			}
			else
			{
				// Check if running under SCM
				if (ProductService.Start(new Server()))
				{
					// ProductService.Start returning true ends Main with 0; false leads to the
					// command-line fallback below.
					return 0;
				}
				else
				{
					// OK, we're not running as a service, so emulate SCM behavior
					return new Server().StartOnCommandLine();
				}
			}
		}
	}
}
