/*
 * Deploy-specific ProductServer. The constructor adds plugin assemblies to ReflectCache and hooks
 * assembly load and resolve events that log an error whenever a client-side assembly is loaded or
 * looked up. The overrides extend base startup in several ways. Database initialization secures
 * and checks the SQLite file. RegisterServices adds deployment data managers, servers, service
 * threads and integration commands to the DryIoc container. Unfinished deployments are aborted,
 * and the protocol and QA listeners are started.
 */
using System;
using QuabeNix.ComponentModel;
using QuabeNix.Database;
using QuabeNix.Data;
using QuabeNix.Diagnostics;
using QuabeNix.FileDetail;
using QuabeNix.Integration;
using QuabeNix.ZALVOTODeploy.Audit;
using QuabeNix.ZALVOTODeploy.Deployments;
using QuabeNix.ZALVOTODeploy.Integration;
using QuabeNix.ZALVOTODeploy.QA;
using QuabeNix.ZALVOTODeploy.Tools;
using QuabeNix.Performance;
using QuabeNix.Product.Server.Security;
using QuabeNix.Protocol;
using QuabeNix.RBAC;
using QuabeNix.Server;
using QuabeNix.Server.QA;
using QuabeNix.Service;
using QuabeNix.Subscription;
using DryIoc;

namespace QuabeNix.ZALVOTODeploy
{
	internal sealed class Server : ProductServer
	{
		public Server() : base(new DeploySchema())
        {
			// Since Importer, PackageSteps, Data are Plugins, tell ReflectCache to look in them for more instances
			ReflectCache.IncludePluginAssembly(typeof(ImporterProtocol).Assembly);
			ReflectCache.IncludePluginAssembly(typeof(DeploySchema).Assembly);

			// Hooking in the constructor means assemblies loaded by every later startup step are
			// checked as well.
			AppDomain.CurrentDomain.AssemblyLoad += CurrentDomain_AssemblyLoad;
			AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
		}

		protected override void InitializeDatabase()
		{
			base.InitializeDatabase();
			// secure the sqlite database files
			var dbFile = ((SqliteDatabaseManager)DatabaseManager.Current).ConnectionString.DatabaseFile.FullName;
			// Securing runs before the check, so the check sees the file after it has been
			// secured.
			FileSystemSecurityManager.SecureDatabaseFileOnInitialization(dbFile);
			FileSystemSecurityManager.CheckDatabaseFileSecurity(dbFile);
		}

		protected override void RegisterServices(Container container)
		{
			base.RegisterServices(container);

			// Singleton reuse gives one shared instance per registration in this container; for
			// example, DeploymentCleanup receives the same deployment data managers as any other
			// consumer.
			container.Register<IScheduleDataManager, ScheduleDataManager>(Reuse.Singleton);
			container.Register<IOfflineStatusDataManager, OfflineStatusDataManager>(Reuse.Singleton);
			container.Register<IDeploymentDataManager, DeploymentDataManager>(Reuse.Singleton);
			container.Register<IDeploymentComputerDataManager, DeploymentComputerDataManager>(Reuse.Singleton);
			container.Register<IDeploymentComputerStepDataManager, DeploymentComputerStepDataManager>(Reuse.Singleton);

			container.Register<ScheduleServer>(Reuse.Singleton);
			container.Register<OfflineStatusServer>(Reuse.Singleton);
			container.Register<DeploymentServer>(Reuse.Singleton);
			container.Register<DeploymentComputerServer>(Reuse.Singleton);
			container.Register<DeploymentComputerStepServer>(Reuse.Singleton);

			container.Register<ServiceThread, StartScheduledDeployments>(Reuse.Singleton);
			container.Register<ServiceThread, StartHeartbeatScheduledDeployments>(Reuse.Singleton);
			container.Register<ServiceThread, DeploymentRunnerThread>(Reuse.Singleton);
			container.Register<ServiceThread, DeploymentRunnerWatchdog>(Reuse.Singleton);
			container.Register<ServiceThread, DeploymentCleanup>(Reuse.Singleton);
			container.Register<ServiceThread, UpdateStats>(Reuse.Singleton);

			container.Register<INotificationService, NotificationService>();
			RegisterIntegrationCommand<GetComputerDeployments>(container);
			RegisterIntegrationCommand<CreatePackage>(container);
			RegisterIntegrationCommand<Deploy>(container);
			RegisterIntegrationCommand<NotifyScanFinished>(container);
			RegisterIntegrationCommand<GetConsoleUserNames>(container);
			RegisterIntegrationCommand<GetConsoleUserGroups>(container);
			RegisterIntegrationCommand<GetRBACIsEnabled>(container);
			RegisterIntegrationCommand<NotifyRoleChanged>(container);
			RegisterIntegrationCommand<NotifyRBACUserRoleChanged>(container);
			RegisterIntegrationCommand<NotifyRBACStateChanged>(container);
			RegisterIntegrationCommand<GetPerformanceSnapshot>(container);
		}

		protected override void AbortUnfinishedWork(Container container)
		{
			var deploymentDataManager = container.Resolve<IDeploymentDataManager>();
			// The container returns the singleton registered in RegisterServices, so this acts on
			// the same data manager the service threads use.
			deploymentDataManager.AbortUnfinishedDeployments();
		}

		private void VerifyNoClientAssembly(string name)
		{
			// Detect non-server assembly
			if (name.Contains("Console.exe") || name.Contains(".Client.") || name.Contains(".ViewModel."))
			{
				string message = $"Loading client assembly {name}";
#pragma warning disable CS0162 // Unreachable code detected
				// Only in a debug build with a debugger attached does execution break here, before
				// the error is logged.
				if (AppInfo.IsDebug && System.Diagnostics.Debugger.IsAttached)
				{
					System.Diagnostics.Debugger.Break();
				}
#pragma warning restore CS0162 // Unreachable code detected
				// The current stack trace is appended, so the log shows which code triggered the
				// load.
				Log.Current.Error(CommonEventIds.System.LoadWrongAssembly, $"{message}\r\n\r\n{Environment.StackTrace}");
			}
		}

		private void CurrentDomain_AssemblyLoad(object sender, AssemblyLoadEventArgs e)
		{
			VerifyNoClientAssembly(e.LoadedAssembly.FullName);
		}

		protected override void InitializeProtocolServer(Container container)
		{
			ZALVOTOInventoryInstallation.Initialize();
			DeployProtocolServer.Initialize(container);
		}

		protected override void StartQAApplication()
		{
			QADeployServiceApplication.Current.StartListening();
		}

		private System.Reflection.Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs e)
		{
			VerifyNoClientAssembly(e.Name);
			// Returning null leaves the resolution to the runtime or other handlers; this handler
			// only reports.
			return null;
		}
	}
}
