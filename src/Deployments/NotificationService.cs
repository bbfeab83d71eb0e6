/*
 * Forwards finished deployments to a notification service object that lives in a separate
 * AppDomain built from the console executable. Send drops deployments in free mode or when no mail
 * server is configured, and otherwise queues them. The batch callback then decides, for each
 * deployment, whether and what to enqueue on the remote service. The domain and the service are
 * both created on first use through OnDemand. A remoting failure shuts the service down, so the
 * next access creates a new one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting;
using System.Security.Policy;
using System.Threading.Tasks;
using QuabeNix.Containers;
using QuabeNix.Diagnostics;
using QuabeNix.Net;
using QuabeNix.ZALVOTODeploy.PerformanceCounters;
using QuabeNix.ZALVOTODeploy.Reports;

namespace QuabeNix.ZALVOTODeploy.Deployments
{
	internal class NotificationService : INotificationService
	{
		private const string ClassName = "QuabeNix.ZALVOTODeploy.Reports.NotificationService";
		private readonly IDeploymentDataManager _deploymentDataManager;
		private readonly IScheduleDataManager _scheduleDataManager;
		private readonly OnDemand<AppDomain> _appDomain;
		private readonly OnDemand<INotificationServiceBase> _service;
		private readonly BatchProcessingQueue<Deployment> Queue;

		public NotificationService(IScheduleDataManager scheduleDataManager, IDeploymentDataManager deploymentDataManager)
		{
			_scheduleDataManager = scheduleDataManager;
			_deploymentDataManager = deploymentDataManager;
			Queue = new BatchProcessingQueue<Deployment>(ProcessNotifications);
			_appDomain = new OnDemand<AppDomain>(CreateAppDomain);
			_service = new OnDemand<INotificationServiceBase>(CreateService);
		}

		private AppDomain AppDomain
		{
			get {
				return _appDomain;
			}
		}

		[NotNull]
		private INotificationServiceBase Service
		{
			get {
				return _service.Value;
			}
		}

		public void Send(Deployment deployment)
		{
			if (((License.AAProductLicense)License.ProductLicense.Current).IsFreeMode)
			{
				return;
			}
			if (!MailServerSettings.Current.IsConfigured)
			{
				return;
			}
			Queue.Enqueue(deployment);
		}

		public void ShutdownService()
		{
			// Shutdown is attempted only when Reset hands back an instance, and it waits at most
			// five seconds.
			if (_service.Reset(out var service))
			{
				try {
					// Remoting or unload errors mean the domain is already gone and are ignored;
					// any other error is logged and the domain is unloaded instead, with unload
					// errors ignored.
					Task.Run(() => service.Shutdown()).Wait(TimeSpan.FromSeconds(5));
				} catch (AggregateException exception) when (exception.InnerException is RemotingException || exception.InnerException is AppDomainUnloadedException) {
				} catch (Exception exception) {
					Log.Current.Error(exception);
					try {
						AppDomain.Unload(AppDomain);
					} catch (Exception) {
					}
				}
			}
		}

		private AppDomain CreateAppDomain()
		{
			var consoleExecutable = Program.Info.ConsoleExecutable;
			// The domain uses the executable's folder as its base and the executable's .config
			// file; when the file is missing, creation fails with InvalidOperationException.
			if (File.Exists(consoleExecutable))
			{
				var appDomainSetup = new AppDomainSetup();
				appDomainSetup.ApplicationBase = Path.GetDirectoryName(consoleExecutable);
				appDomainSetup.ConfigurationFile = consoleExecutable + ".config";
				appDomainSetup.ApplicationName = AppDomain.CurrentDomain.SetupInformation.ApplicationName;
				appDomainSetup.LoaderOptimization = LoaderOptimization.MultiDomainHost;
				return Assertion.NotNull(AppDomain.CreateDomain("NotificationService", null, appDomainSetup));
			}

			throw new InvalidOperationException("Cannot load QuabeNix.ZALVOTODeploy.Reports.NotificationService, console executable missing");
		}

		private INotificationServiceBase CreateService()
		{
			try {
				// If the cached domain has been unloaded, it is reset and creation is retried,
				// which builds a new domain.
				return (INotificationServiceBase)AppDomain.CreateInstanceFromAndUnwrap(Program.Info.ConsoleExecutable, ClassName);
			} catch (AppDomainUnloadedException) {
				_appDomain.Reset();
				return CreateService();
			}
		}

		private void ProcessNotifications(IReadOnlyList<Deployment> batch)
		{
			foreach (var deployment in batch)
			{
				try {
					// A remoting failure triggers one restart and a second attempt; a second
					// failure reaches the outer catch, is logged, and the batch continues with the
					// next deployment.
					try {
						SendToNotificationService(deployment);
					} catch (RemotingException e) {
						Log.Current.Debug(e, "Restarting notification service");
						ShutdownService();
						SendToNotificationService(deployment);
					}
				} catch (Exception exception) {
					Log.Current.Error(exception);
				}
			}

			void SendToNotificationService(Deployment deployment)
			{
				var scheduleId = deployment.ScheduleId;
				var deploymentId = deployment.Id;
				// The schedule's flag is checked first; only when it is off does the deployment's
				// own flag decide, and then only that deployment is enqueued.
				if (_scheduleDataManager.GetSendNotify(scheduleId))
				{
					// For this report type nothing is sent until the schedule has no unfinished
					// deployments; then its last deployment ids go out in one call.
					if (_scheduleDataManager.GetSendNotifyType(scheduleId).Equals("ScheduleDeploymentsDetailReportNotificationDefinition"))
					{
						if (_scheduleDataManager.HasUnfinishedDeployments(scheduleId))
						{
							return;
						}
						var recentDeploymentIds = _scheduleDataManager.GetLastDeploymentIds(scheduleId);
						Service?.Enqueue(scheduleId, recentDeploymentIds);
					}
					else
					{
						Service?.Enqueue(deploymentId);
					}
				}
				else if (_deploymentDataManager.GetSendNotify(deploymentId))
				{
					Service?.Enqueue(deploymentId);
				}
			}
		}
	}
}
