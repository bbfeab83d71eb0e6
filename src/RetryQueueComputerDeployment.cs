using System;
using System.Linq;
using System.Threading;
using QuabeNix.Authentication;
using QuabeNix.Data;
using QuabeNix.Diagnostics;
using static QuabeNix.ZALVOTODeploy.Deployments.ComputerRunner;
using QuabeNix.ZALVOTODeploy.Integration;
using QuabeNix.ZALVOTODeploy.Packages;
using QuabeNix.Preferences;
using QuabeNix.Runner;
using QuabeNix.Threading;

namespace QuabeNix.ZALVOTODeploy
{
    /// <summary>
    ///     A retry instance of Deploy a <see cref="IPackage" /> to <see cref="ITargetComputer" />s.
    /// </summary>
    public sealed class RetryQueueComputerDeployment : IDisposable
    {
        /// <summary>
        ///     The duration to wait for pings.  A ping is only sent when a deployment failure appears to have been caused by the
        ///     host being offline.
        /// </summary>
        private int PingTimeoutInMilliseconds => DatabaseManager.Current.ReadSetting("PingTimeoutInMilliseconds").AsInt(2000);

        /// <summary>
        /// Publishes this instance when processing ends, whether it succeeded, failed or was
        /// aborted.
        /// </summary>
        [NotNull]
        private readonly EventPublisher _finished = new EventPublisher();

        private Thread _thread;

        #region Construction

        /// <summary>
        ///     Initialize a new instance.
        /// </summary>
        /// <param name="retryPackage">A <see cref="RetryQueuePackage" /> containing the package id and computer id for this retry.</param>
        /// <param name="retryComputer"></param>
        public RetryQueueComputerDeployment(RetryQueuePackage retryPackage, [NotNull] RetryQueueComputer retryComputer)
        {
            // Construction throws when the package ID, the package, the retry computer or its last
            // deployment is missing.
            RetryPackage = retryPackage;

            // Need to abort if missing them.
            var packageId = RetryPackage.PackageId ?? throw new RetryQueueMissingPackageIdException(RetryPackage.Id);
            Package = Packages.Package.Open(packageId) ?? throw new RetryQueueMissingPackageException(packageId);

            // Flag as running before continuing (so that if we get a ThreadAbortException we still have the IsRunning set).
            RetryPackage.IsRunning = true;
            // Saved before the runner is built, so IsRunning stays set if the constructor throws
            // afterwards.
            RetryPackage.Save();

            Runner = CreateRunner(retryComputer.Name, retryComputer.ShortName);
        }

        #endregion

        #region Methods

        /// <inheritdoc />
        [NotNull]
        public IEventSubscriber Finished => _finished;

        /// <summary>
        ///     The <see cref="IPackage" /> being deployed.
        /// </summary>
        public Packages.Package Package { get; }

        private string RetryComputerName { get; set; }

        /// <inheritdoc />
        public RetryQueuePackage RetryPackage { get; }

        /// <summary>
        ///     The <see cref="Runner.IRunner" /> used for this <see cref="RetryPackage" />.
        /// </summary>
        [NotNull]
        public IRunner Runner { get; }

        /// <inheritdoc />
        private bool UsePing { get; set; }

        /// <inheritdoc />
        public void Dispose()
        {
            Runner.Dispose();
        }

        /// <summary>
        /// Builds the runner from the computer's last deployment of this package, reusing its
        /// run-as user, credentials and ping setting.
        /// </summary>
        [NotNull]
        private IRunner CreateRunner(string name, string shortName)
        {
            var retryComputer = RetryQueueComputer.Open(RetryPackage.RetryQueueComputerId);
            if (retryComputer == null)
                throw new RetryQueueMissingComputerException(RetryPackage.RetryQueueComputerId);

            // The stored computer name is used for the deployment lookup and the runner; the name
            // arguments are used only for the scan credential lookup.
            RetryComputerName = retryComputer.Name;

            //
            // Create the Runner
            //
            var deployment = RetryQueueComputer.GetLastDeployment(Package.Id, RetryComputerName);
            if (deployment == null)
                throw new RetryQueueComputerMissingDeploymentException(Package, RetryComputerName);

            var config = new RunnerConfig(RetryComputerName, DeploymentSettings.TargetServiceName, TimeSpan.FromMinutes(Package.Definition.ActualTimeout));

            config.Diagnostics.SetLogInfo($"Retry: {RetryPackage.Id}");

            config.Authentication.RunAs = DeploymentDataManager.Current.GetActualRunAsUser(deployment);

            config.Files.Set(Package.Definition.ActualCopyMode == CopyMode.CopyToTarget, PerformanceSettings.Current.BandwidthLimitPercent);
            config.Files.MaxOutputSize = DeploymentSettings.Current.MaxStepOutputSize;

            // Default credentials are the Target Service User
            var credentials = CredentialsServer.Current.Open(deployment.UserId) ?? CredentialsServer.Current.OpenDefault();

            // If desired we will instead use the credentials associated with the ZALVOTOInventory Scan Credentials.
            if (deployment.UseZALVOTOInventoryUser)
            {
                // Both the full and short name are looked up; the full name wins when both match.
                var scanUsers = ZALVOTOInventoryDatabase.Current.GetScanUsers(new[] { name, shortName }.ToList());
                if (scanUsers != null)
                {
                    if (!scanUsers.TryGetValue(name, out var zalvotoCredentials))
                        scanUsers.TryGetValue(shortName, out zalvotoCredentials);

                    // Without a scan credential match, the deployment or default credentials are
                    // kept.
                    if (zalvotoCredentials != null)
                        credentials = zalvotoCredentials;
                }
            }

            config.Authentication.SetCredentials(credentials, FeatureFlag.Current.UseLegacySmbAuth);
            // A deployment with no offline status does not ping.
            UsePing = ScheduleDataManager.Current.GetActualOfflineStatus(deployment)?.UsePing ?? false;

            // The step runs a bare command only, so a run checks that the target can be reached
            // and commanded.
            config.Steps.Add(new RetryRunnerStep());

            // Create the runner.
            return config.CreateRunner();
        }

        /// <summary>
        /// Runs on a background thread; IsRunning is always cleared and Finished published
        /// afterwards, even after an abort.
        /// </summary>
        private void Process()
        {
            try
            {
                // Retry queue does not attempt to command retries unless we can actually talk to them.
                if (UsePing && !TargetNames.PingHostNameOrAddresses(Runner.Config.HostEntry, PingTimeoutInMilliseconds))
                    throw new PingBeforeException();

                Runner.Process();
            }
            catch (ThreadAbortException)
            {
                // Normal..just reset and continue to the finished event.
                Thread.ResetAbort();
            }
            catch (Exception exception)
            {
                Log.Current.Debug(exception);
                // Every failure, not just a failed ping, is recorded as a ping failure condition.
                Runner.Config.Conditions.Add(new FailedCondition(new PingBeforeException()));
            }

            try
            {
                RetryPackage.IsRunning = false;
                RetryPackage.Save();

                _finished.Publish(this, null);
            }
            catch (Exception exception)
            {
                Log.Current.Error(exception);
            }
        }

        /// <summary>
        ///     Start the command.
        /// </summary>
        public void Start()
        {
            // Returns at once; completion is signalled through Finished.
            _thread = Threads.StartBackgroundThread(Process, $"RetryPackageId {RetryPackage.Id} RetryPackageId:Name {RetryPackage.RetryQueueComputerId}");
        }

        #endregion
    }

    internal class RetryRunnerStep : RunnerStepRemote, IRemoteStep, IStep
    {
        public int? CodePage => null;

        public RetryRunnerStep() : base(new CommandStep())
        {
        }

        #region Properties

        /// <summary>
        /// No command follows the switch, so the remote shell does nothing.
        /// </summary>
        public string CommandText => "cmd.exe /c";

        public void PrepareCopy(IFileCopy c) { }

        public void Verify(IStepVerificationContext c) { }

        public bool IgnoreOutput => true;

        #endregion
    }

}
