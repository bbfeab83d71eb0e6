/*
 * Drives one deployment to one target computer on its own background thread and reports progress
 * as a ComputerRunnerStatus. The constructor loads the package's step work and starts the host
 * name lookup in the background, so CreateRunnerConfig, IsExcluded and ResolvedHostName can later
 * read the cached result. Start runs Execute on a thread. Execute builds a RunnerConfig, adds
 * failing conditions when the target is excluded, does not answer ping, or cannot be woken, and
 * then hands control to the runner. CurrentStatus merges the runner's live status and aborts runs
 * that go past their time limit, while AbortAsync and HardAbort cancel a run from outside. When
 * Execute ends, it notifies RetryQueue, the refresh and scan queues, and signals _finishedTrigger.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using QuabeNix.Authentication;
using QuabeNix.Data;
using QuabeNix.Diagnostics;
using QuabeNix.Integration;
using QuabeNix.License;
using QuabeNix.Net;
using QuabeNix.ZALVOTODeploy.Diagnostics;
using QuabeNix.ZALVOTODeploy.Integration;
using QuabeNix.ZALVOTODeploy.Packages;
using QuabeNix.Runner;
using QuabeNix.Threading;
using static QuabeNix.Threading.Tasks;
using static QuabeNix.Win32;


namespace QuabeNix.ZALVOTODeploy.Deployments
{
    internal sealed class ComputerRunner : IDisposable
    {
        /// <summary>
        /// Set in Execute's finally block. AbortAsync waits on it for up to ten seconds after
        /// cancelling the runner.
        /// </summary>
        readonly ManualResetEventSlim _finishedTrigger = new ManualResetEventSlim();
        [NotNull] readonly ITargetHostNameService _targetHostNameService = Program.Info.Resolve<ITargetHostNameService>();
        readonly IEnumerable<TargetFilter> _targetFilters;
        /// <summary>
        /// Per-host credentials, used only when Deployment.UseZALVOTOInventoryUser is set.
        /// GetCredentials looks them up by ResolvedHostName.
        /// </summary>
        readonly OnDemand<IReadOnlyDictionary<TargetHostName, Credentials>> _inventoryCredentials;
        readonly Credentials _deploymentCredentials;
        readonly PackageDefinition _packageDefinition;
        /// <summary>
        /// Holds the result of _targetHostNameService.Lookup for the source host name. It is read
        /// by HostEntry, ResolvedHostName and CreateRunnerConfig, and warmed by a task started in
        /// the constructor.
        /// </summary>
        readonly OnDemand<(IPHostEntry HostEntry, TargetHostName HostName)> _hostDetails;
        internal readonly DeploymentComputer SourceComputer;
        /// <summary>
        /// Last known status. Both the worker thread (Execute, SendWake) and callers of
        /// CurrentStatus, AbortAsync and HardAbort replace it.
        /// </summary>
        ComputerRunnerStatus _currentStatus;
        /// <summary>
        /// Stays null until Execute creates it from the config, so status reads and cancels made
        /// before then skip the runner.
        /// </summary>
        [CanBeNull] IRunner Runner;
        [CanBeNull] Thread Thread;
        [NotNull] readonly ITargetWork _work;
        public Deployment Deployment { get; }
        /// <summary>
        /// Returns null in free mode. The deployment's own profile is used only when the deployment
        /// sets both ScanAfterDeployment and InventoryScanProfileId; otherwise the package's
        /// profile applies. ScanAfterDeploymentThread groups scans by this value.
        /// </summary>
        public InventoryScanProfileId ActualInventoryScanProfileId
        {
            get
            {
                if (((AAProductLicense) ProductLicense.Current).IsFreeMode)
                {
                    return null;
                }
                if (Deployment.ScanAfterDeployment == null || Deployment.InventoryScanProfileId == null)
                {
                    return _packageDefinition.ActualInventoryScanProfileId;
                }
                return Deployment.InventoryScanProfileId;
            }
        }
        /// <summary>
        /// Returns false in free mode. Otherwise the deployment's nullable setting wins, and the
        /// package's setting is used when it is null.
        /// </summary>
        public bool ActualScanAfterDeployment
        {
            get
            {
                if (((AAProductLicense) ProductLicense.Current).IsFreeMode)
                {
                    return false;
                }
                if (Deployment.ScanAfterDeployment == null)
                {
                    return _packageDefinition.ActualScanAfterDeployment;
                }
                return Deployment.ScanAfterDeployment.Value;
            }
        }
        /// <summary>
        /// The deployment's copy mode overrides the package's only outside free mode and only when
        /// it is not PackageDefault.
        /// </summary>
        internal CopyMode ActualCopyMode
        {
            get
            {
                if (((AAProductLicense) ProductLicense.Current).IsNotFreeMode && Deployment.CopyMode != CopyMode.PackageDefault)
                {
                    return Deployment.CopyMode;
                }
                return _packageDefinition.ActualCopyMode;
            }
        }
        /// <summary>
        /// Read from the settings database on every access, with 2000 ms as the fallback passed to
        /// AsInt.
        /// </summary>
        int PingTimeoutInMilliseconds => DatabaseManager.Current.ReadSetting("PingTimeoutInMilliseconds").AsInt(2000);

        public override string ToString()
        {
            return GetType().Name + " " + SourceComputer.HostName;
        }

        /// <summary>
        /// Every argument except none is null-checked and throws on null. The work is loaded for
        /// the package starting at the computer's StartStep, and the initial status is ReadyToRun.
        /// </summary>
        internal ComputerRunner(Deployment deployment, IEnumerable<TargetFilter> targetFilters, [NotNull] DeploymentComputer sourceComputer,
                                OnDemand<IReadOnlyDictionary<TargetHostName, Credentials>> inventoryCredentials, Credentials deploymentCredentials,
                                PackageDefinition packageDefinition)
        {
            Deployment = deployment ?? throw new ArgumentNullException(nameof(deployment));
            _targetFilters = targetFilters ?? throw new ArgumentNullException(nameof(targetFilters));
            _inventoryCredentials = inventoryCredentials ?? throw new ArgumentNullException(nameof(inventoryCredentials));
            _deploymentCredentials = deploymentCredentials ?? throw new ArgumentNullException(nameof(deploymentCredentials));
            _packageDefinition = packageDefinition ?? throw new ArgumentNullException(nameof(packageDefinition));
            SourceComputer = sourceComputer ?? throw new ArgumentNullException(nameof(sourceComputer));
            SourceTargetName = new TargetHostName(sourceComputer.Name);
            var loadStrategy = Program.Info.Resolve<DeployWorkLoadStrategy>();
            _work = loadStrategy.Load(new DeployWorkLoadStrategy.Arguments(packageDefinition.Id, sourceComputer.StartStep, sourceComputer.HostName));
            // CreateRunnerConfig() needs the HostEntry, so start resolving it right away.
            _hostDetails = new OnDemand<(IPHostEntry HostEntry, TargetHostName HostName)>(() => _targetHostNameService.Lookup(sourceComputer.HostName));
            // Don't wait for the task.
            FireAndForget(Task.Run(() => _hostDetails.GetOrCreate()));
            _currentStatus = CreateComputerRunnerStatus(DeploymentComputerStatus.ReadyToRun);
        }

        /// <summary>
        /// Each read merges the runner's live status into the stored one and then checks for a
        /// timeout, so reading this property can itself abort a locked-up run.
        /// </summary>
        public ComputerRunnerStatus CurrentStatus
        {
            get
            {
                IRunner runner = Runner;
                if (runner != null)
                {
                    _currentStatus = new ComputerRunnerStatus(_currentStatus, runner.GetStatus());
                }
                _currentStatus = AbortLockedUpThread();
                return _currentStatus;
            }
        }

        /// <summary>
        /// Returns the status to store. A run with no Started time is left alone. An InProgress run
        /// is aborted once it passes the work timeout, and any other unfinished status is allowed
        /// max(timeout × 2, 30) minutes. Example: with ActualTimeout 10, an InProgress run aborts
        /// after 10 minutes, but one in SendingWakeOnLan or BlockedByScheduler waits 30; with
        /// ActualTimeout 40 the limits are 40 and 80.
        /// </summary>
        ComputerRunnerStatus AbortLockedUpThread()
        {
            // Logs a DeploymentThreadLockedUpException carrying diagnostic data, then hard-aborts.
            // HardAbort has already stored an Aborted status holding ex, so both returns yield
            // Aborted with that exception.
            ComputerRunnerStatus LocalAbortLockedUpThread()
            {
                var ex = new DeploymentThreadLockedUpException();
                ex.Data["Deployment ID"] = Deployment.Id;
                ex.Data["Computer"] = ResolvedHostName.ToString();
                ex.Data["Computer ID"] = Id;
                ex.Data["Status"] = _currentStatus.Status;
                ex.Data["Total Run Time"] = _currentStatus.Started.Elapsed();
                ex.Data["Computer Timeout"] = _work.ActualTimeout;
                Log.Current.Warning(ex);
                HardAbort(ex);
                if (_currentStatus.IsNotFinished)
                {
                    return new ComputerRunnerStatus(Id, Deployment.Id, DeploymentComputerStatus.Aborted, ex);
                }
                return _currentStatus;
            }

            if (_currentStatus.Started == null)
            {
                return _currentStatus;
            }
            // If the thread has frozen up, give WOL / PING timeout some extra time.
            if (_currentStatus.Status == DeploymentComputerStatus.InProgress)
            {
                if (_currentStatus.Started.Value.Elapsed().TotalMinutes > _work.ActualTimeout)
                {
                    return LocalAbortLockedUpThread();
                }
            }
            double maxMinutesBeforeAbort = Math.Max(_work.ActualTimeout * 2, 30);
            if (_currentStatus.IsNotFinished)
            {
                if (_currentStatus.Started.Value.Elapsed().TotalMinutes > maxMinutesBeforeAbort)
                {
                    return LocalAbortLockedUpThread();
                }
            }
            return _currentStatus;
        }

        /// <summary>
        /// Address entry from the cached lookup, used by the target filters and by ping.
        /// </summary>
        IPHostEntry HostEntry =>_hostDetails.Value.HostEntry;

        public DeploymentComputerId Id => SourceComputer.Id;

        /// <summary>
        /// Never excludes in free mode or when the deployment ignores filters. Otherwise the host
        /// is excluded if include filters exist and none of them matches, or if any exclude filter
        /// matches. With no filters at all the host is kept.
        /// </summary>
        bool IsExcluded
        {
            get
            {
                if (((AAProductLicense) ProductLicense.Current).IsFreeMode)
                {
                    return false;
                }
                if (Deployment.IgnoreTargetFilters)
                {
                    return false;
                }
                TargetFilter[] includes = _targetFilters.Where(item => item.IsInclude).ToArray();
                if (includes.IsNotEmpty() && includes.All(item => !item.Matches(HostEntry)))
                {
                    return true;
                }
                TargetFilter[] excludes = _targetFilters.Where(item => !item.IsInclude).ToArray();
                if (excludes.IsNotEmpty() && excludes.Any(item => item.Matches(HostEntry)))
                {
                    return true;
                }
                return false;
            }
        }

        public TargetHostName ResolvedHostName =>_hostDetails.Value.HostName;

        public TargetHostName SourceTargetName { get; }

        /// <summary>
        /// Wake-on-LAN requires an enterprise license, an enterprise and compatible sibling
        /// installation, and a schedule offline status asking for it. A null offline status counts
        /// as false.
        /// </summary>
        bool TryWol => ((AAProductLicense) ProductLicense.Current).IsEnterpriseMode && ZALVOTOSiblingInstallation.Current.IsEnterpriseMode
                       && ZALVOTOSiblingInstallation.Current.IsCompatibleMode && ScheduleDataManager.Current.GetActualOfflineStatus(Deployment)?.TryWol == true;

        /// <summary>
        /// A null offline status for the deployment means no ping is done.
        /// </summary>
        bool UsePing =>ScheduleDataManager.Current.GetActualOfflineStatus(Deployment)?.UsePing == true;

        /// <summary>
        /// Cancels the runner and waits up to ten seconds for Execute to signal completion. If the
        /// status is then still unfinished, it aborts the thread and records Aborted. The
        /// CurrentStatus read here may itself trigger the timeout abort first.
        /// </summary>
        public async Task AbortAsync()
        {
            IRunner runner = Runner;
            if (runner != null)
            {
                runner.Cancel();
                // must leave enough time for order work to do their thing
                Task waitForThreadAbort = _finishedTrigger.WaitHandle.AsTask();
                await Task.WhenAny(waitForThreadAbort, Task.Delay(TimeSpan.FromSeconds(10)));
            }
            if (CurrentStatus.IsNotFinished)
            {
                Thread?.Abort();
                _currentStatus = CreateComputerRunnerStatus(DeploymentComputerStatus.Aborted, new AbortedException());
            }
        }

        /// <summary>
        /// Builds runner settings from the resolved host, the work's timeout in minutes, the chosen
        /// credentials, copy mode, and the work's conditions and steps. A blank password is allowed
        /// but logged as a warning.
        /// </summary>
        RunnerConfig CreateRunnerConfig()
        {
            var config = new RunnerConfig((string) ResolvedHostName, DeploymentSettings.TargetServiceName, TimeSpan.FromMinutes(_work.ActualTimeout),
                                          _hostDetails.Value.HostEntry);
            config.Diagnostics.SetLogInfo($"Deployment: {Deployment.Id}");
            config.Diagnostics.ExtraInfo.Add(new KeyValuePair<string, string>("Package", Deployment.PackagePath));
            config.Authentication.RunAs = DeploymentDataManager.Current.GetActualRunAsUser(Deployment);
            config.Files.Set(ActualCopyMode == CopyMode.CopyToTarget, PerformanceSettings.Current.BandwidthLimitPercent);
            config.Files.MaxOutputSize = DeploymentSettings.Current.MaxStepOutputSize;
            config.Authentication.SetCredentials(GetCredentials(), Preferences.FeatureFlag.Current.UseLegacySmbAuth);
            if (config.Authentication.Password.IsEmpty())
            {
                Log.Current.Warning(DeployEventIds.Deployment.BlankPassword,
                                    $"Deployment started with blank password User: {config.Authentication.UserName} Computer: {ResolvedHostName} Package: {PackageDataManager.Current.GetPath(Deployment.PackageId)}");
            }
            config.Conditions.AddRange(_work.Conditions.Conditions);
            config.Steps.AddRange(_work.Steps);
            return config;
        }

        /// <summary>
        /// Prefers the inventory user for the resolved host when the deployment asks for it and the
        /// inventory map is available. If the host is missing from that map, it logs a warning and
        /// falls back to the deployment credentials.
        /// </summary>
        public Credentials GetCredentials()
        {
            if (Deployment.UseZALVOTOInventoryUser && _inventoryCredentials?.Value != null)
            {
                if (_inventoryCredentials.Value.TryGetValue(ResolvedHostName, out Credentials credentials))
                {
                    return credentials;
                }
                Log.Current.Warning(DeployEventIds.Deployment.InventoryScanUserNotFound, $"Scan user: {ResolvedHostName} did not match any inventory users");
            }
            return _deploymentCredentials;
        }

        /// <summary>
        /// Runs on the thread created by Start. Reachability problems do not end the method: they
        /// are added as FailedConditions, and the runner is still created and processed, so the run
        /// fails when the runner tests its conditions. Exclusion is checked first, then ping with
        /// optional wake, and otherwise wake alone.
        /// </summary>
        void Execute()
        {
            try
            {
                RunnerConfig config = CreateRunnerConfig();
                if (IsExcluded)
                {
                    config.Conditions.Add(new FailedCondition(new TargetExcludedException(config.ResolvedHostName)));
                }
                else if (UsePing)
                {
                    // The status stays BlockedByScheduler during the ping and any wake attempt
                    // that follows it.
                    _currentStatus = CreateComputerRunnerStatus(DeploymentComputerStatus.BlockedByScheduler);
                    if (!config.HostEntry.PingHostNameOrAddresses(PingTimeoutInMilliseconds))
                    {
                        if (TryWol)
                        {
                            if (!SendWake())
                            {
                                config.Conditions.Add(new FailedCondition(new WakeOnLanException()));
                            }
                        }
                        else
                        {
                            config.Conditions.Add(new FailedCondition(new PingBeforeException(config.HostEntry.AddressList)));
                        }
                    }
                }
                else if (TryWol)
                {
                    _currentStatus = CreateComputerRunnerStatus(DeploymentComputerStatus.InProgress);
                    // A wake request is sent only when a direct IPC$ connection fails.
                    if (!TryConnecting() && !SendWake())
                    {
                        config.Conditions.Add(new FailedCondition(new WakeOnLanException()));
                    }
                }
                Runner = config.CreateRunner();
                Runner.Process();
            }
            catch (ThreadAbortException)
            {
                // Resets the abort raised by HardAbort or AbortAsync so it is not rethrown. The
                // Aborted status set by the caller is kept.
                Thread.ResetAbort();
            }
            catch (Exception ex)
            {
                // Any other failure is logged and recorded as Failed with its exception.
                Log.Current.Error(ex);
                _currentStatus = CreateComputerRunnerStatus(DeploymentComputerStatus.Failed, ex);
            }
            finally
            {
                // Runs on every exit, so the retry, OS stats, refresh and scan queues all learn of
                // the finish, and AbortAsync's wait is released.
                RetryQueue.ComputerFinished(this);
                // Runner is still null here if building the config threw, so null OS info is
                // passed.
                DeploymentComputerDataManager.Current.UpdateOsStats(Runner?.TargetOsInfo);
                NotifyRefreshDeploymentsThread.Enqueue(ResolvedHostName);
                ScanAfterDeploymentThread.Enqueue(this);
                _finishedTrigger.Set();
            }
        }

        /// <summary>
        /// Marks the run Aborted before cancelling, so the stored status already reflects the
        /// abort. Runner and Thread may still be null if Execute has not reached them.
        /// </summary>
        public void HardAbort([NotNull] Exception ex)
        {
            ContractPreconditions.ThrowOnArgumentIsNull(ex, nameof(ex));
            _currentStatus = CreateComputerRunnerStatus(DeploymentComputerStatus.Aborted, ex);
            Runner?.Cancel();
            Thread?.Abort();
        }

        /// <summary>
        /// Returns true once the host passes TestPingAndConnect. After the first wake request it
        /// polls every 5 seconds until WaitForWakeOnline has elapsed since the start or the
        /// database marks this computer finished. It returns false at once if the first wake
        /// request fails.
        /// </summary>
        bool SendWake()
        {
            _currentStatus = CreateComputerRunnerStatus(DeploymentComputerStatus.SendingWakeOnLan);

            DateTime wolStart = DateTime.Now;
            if (ZALVOTOInventoryDatabase.Current.WakeComputer((string) ResolvedHostName))
            {
                // This retries to wake up the computer every 30 seconds till the computer has returned from the sleeping state
                // WaitForWakeOnline is the configurable time it waits before deciding that the computer is not online
                DateTime wakeTime = DateTime.Now;
                TimeSpan totalWaitTime = DeploymentSettings.Current.WaitForWakeOnline;
                while (!DeploymentComputerDataManager.Current.GetIsFinished(SourceComputer.Id))
                {
                    if (wolStart.Elapsed() > totalWaitTime)
                    {
                        return false;
                    }
                    if (wakeTime.Elapsed().TotalSeconds > 30)
                    {
                        wakeTime = DateTime.Now;
                        // Retry the wakeup request
                        ZALVOTOInventoryDatabase.Current.WakeComputer((string) ResolvedHostName);
                    }
                    if (TestPingAndConnect())
                    {
                        return true;
                    }
                    Thread.Sleep(TimeSpan.FromSeconds(5));
                }
            }
            return false;
        }

        /// <summary>
        /// Ping acts as a gate only when the schedule asks for it; the connection attempt decides
        /// the result.
        /// </summary>
        bool TestPingAndConnect()
        {
            if (UsePing)
            {
                if (!HostEntry.PingHostNameOrAddresses(PingTimeoutInMilliseconds))
                {
                    return false;
                }
            }
            return TryConnecting();
        }

        public void Start()
        {
            // The Thread field is kept so HardAbort and AbortAsync can abort it.
            Thread = Threads.StartBackgroundThread(Execute, $"Deployment {Deployment.Id} Computer {ResolvedHostName}");
        }

        /// <summary>
        /// Tests access by connecting to the target's IPC$ share with the credentials from
        /// GetCredentials, using a down-level logon name for the host. Flags value 4 is tried
        /// first; if Windows rejects it as an invalid parameter, the call is retried with 0. Only
        /// NO_ERROR counts as success.
        /// </summary>
        bool TryConnecting()
        {
            Credentials credentials = GetCredentials();
            string user = credentials.UserName;
            var ntResource = new NetResource
                             {
                                 ResourceType = ResourceType.Any,
                                 LocalName = null,
                                 RemoteName = @"\\" + Network.MakeUncName((string) ResolvedHostName) + @"\IPC$"
                             };
            user = Network.MakeDownLevelLogonName(user, (string) ResolvedHostName);
            int result = Win32.WNetAddConnection2(ref ntResource, credentials.Password.ToUnsecureString(), user, 4);
            if (result == (int) Win32Error.ERROR_INVALID_PARAMETER)
            {
                result = Win32.WNetAddConnection2(ref ntResource, credentials.Password.ToUnsecureString(), user, 0);
            }
            return result == (int) Win32Error.NO_ERROR;
        }

        ComputerRunnerStatus CreateComputerRunnerStatus(DeploymentComputerStatus status, Exception error = null)
        {
            return new ComputerRunnerStatus(Id, Deployment.Id, status, error);
        }

        /// <summary>
        /// Does not stop the worker thread. Runner is disposed only if Execute created it.
        /// </summary>
        public void Dispose()
        {
            _finishedTrigger?.Dispose();
            Runner?.Dispose();
        }


        /// <summary>
        /// Always enabled and needs no target; when tested, it throws its stored exception. Execute
        /// uses it to make the runner fail with the exclusion, ping or wake error.
        /// </summary>
        internal sealed class FailedCondition : ICondition
        {
            internal readonly Exception Exception;

            public FailedCondition(Exception exception)
            {
                Exception = exception;
            }

            public bool IsEnabled => true;

            public bool RequiresTarget => false;

            public ITestResult Test(ITargetInfo target)
            {
                throw Exception;
            }
        }
    }
}
