/*
 * Runs one deployment on an agent from a start message. The constructor copies the message's
 * settings, swaps the global registrations for variables, package definitions, collection
 * conditions and sibling or inventory installations for ones bound to this deployment, and starts
 * a timer that saves a resumable ContinueDeploymentMessage every five seconds. Run downloads a
 * library package when the agent takes remote deployments, runs the lazily built runner, then
 * stops the timers and sends a last status. Each successful save also starts the status timer,
 * whose UpdateStatus sends status only when the run has finished or the agent is internal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using QuabeNix.Agent;
using QuabeNix.Cloud;
using QuabeNix.Data;
using QuabeNix.Diagnostics;
using QuabeNix.Formatting;
using QuabeNix.Integration;
using QuabeNix.Library;
using QuabeNix.Net;
using QuabeNix.ZALVOTODeploy.Integration;
using QuabeNix.ZALVOTODeploy.Library;
using QuabeNix.Runner;
using QuabeNix.Serialization;
using QuabeNix.Subscription;
using QuabeNix.Threading;
using QuabeNix.Variables;
using QuabeNix.Variables._System;
using QuabeNix.ZALVOTODeploy.Packages;

namespace QuabeNix.ZALVOTODeploy.Deployments.Agent
{
    public sealed class RunningDeploymentOnAgent : IDisposable
    {
        /// <summary>
        /// Resolved once for the type; the downloader uses it to prepare its WebClient before
        /// fetching the package.
        /// </summary>
        private static readonly IPublicZALVOTOCloud PublicZALVOTOCloud = Program.Info.Resolve<IPublicZALVOTOCloud>();
        private readonly TimeSpan SavePendingRequestMessageInterval = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Step numbers whose output has already gone out in a status message; later messages clear
        /// that output so it is sent only once.
        /// </summary>
        [NotNull]
        private readonly HashSet<string> StepOutputSentToServer = new HashSet<string>();

        private readonly TimeSpan UpdateStatusInterval = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Built by CreateRunner on the first read of Runner, which may come from Run, Abort,
        /// Dispose or either timer callback.
        /// </summary>
        private readonly OnDemand<IRunner> _runner;
        private readonly Guid Id;
        private readonly PackageDefinition PackageDefinition;
        [NotNull]
        private readonly RecurringTrigger PendingMessageTrigger;
        private readonly AgentDeployService Service;
        private readonly RunnerConfig SourceConfig;
        /// <summary>
        /// Taken from the message, but the constructor sets it to null for library packages.
        /// </summary>
        public readonly PackageStepId StartAtStepId;
        private readonly StartDeploymentMessage StartMessage;
        [NotNull]
        private readonly RecurringTrigger StatusTrigger;
        private IRunnerStatus _lastStatus;
        /// <summary>
        /// Bumped with Interlocked for each status sent, so the first StatusMessage carries 1, the
        /// next 2, and so on.
        /// </summary>
        private int _updateStatusSerial;

        public RunningDeploymentOnAgent(AgentDeployService service, StartDeploymentMessage message)
        {
            StartMessage = message;
            // Both triggers are created here, but only the pending-message trigger starts in the
            // constructor; the status trigger starts after the first successful save.
            StatusTrigger = new RecurringTrigger(UpdateStatus, UpdateStatusInterval);
            PendingMessageTrigger = new RecurringTrigger(SavePendingRequestMessage, SavePendingRequestMessageInterval);
            Service = service;
            Id = message.Id;
            SourceConfig = message.Config;
            PackageDefinition = message.PackageDefinition;
            PackageName = message.PackageName;
            LibraryVersionId = message.LibraryVersionId;
            StartAtStepId = message.StartAtStepId;
            AgentStatus = message.AgentStatus;

            _runner = new OnDemand<IRunner>(CreateRunner);

            // A library package is downloaded whole, so the step conversion in CreateRunner gets a
            // null start step.
            if (LibraryVersionId != null)
            {
                StartAtStepId = null;
            }

            // Remote deployments point the Repository system variable at the local repository
            // folder. First throws if no variable by that name exists. Reading RepositoryFolder
            // runs the downloader's static constructor, which empties and recreates the folder.
            if (AgentStatus == AgentStatus.ReadyForRemoteDeployments)
            {
                message.SystemVariables.OpenAll().First(item => item.Name == "Repository")
                    .Value = PackageDownloader.RepositoryFolder.FullName;
            }

            // These factories capture this message and this instance, so code that resolves these
            // interfaces during the run gets this deployment's variables, definitions and sibling.
            Program.Info.ReplaceRegistration<ICustomVariableProtocol>(() => message.CustomVariables);
            Program.Info.ReplaceRegistration<ISystemVariableProtocol>(() => message.SystemVariables);
            Program.Info.ReplaceRegistration<IPackageDefinitionRepository>(() => message.PackageDefinitions);
            // Each ICollectionCondition resolved as an ICondition is wrapped in a tester that asks
            // this deployment's service about membership.
            Program.Info.ReplaceRegistration<ICollectionCondition, ICondition>(
                condition => new CollectionConditionTester(this, condition));
            // Each resolve of either interface builds a new Sibling, and each Sibling makes its
            // own features object.
            Program.Info.ReplaceRegistration<ISiblingInstallation>(() => new Sibling(this));
            Program.Info.ReplaceRegistration<IInventoryInstallation>(() => new Sibling(this));
            PendingMessageTrigger.Start();
        }

        private static ITracer Tracer => Program.Info.Tracer;
        public string PackageName { get; }
        public AgentStatus AgentStatus { get; }

        /// <summary>
        /// True only when the message said internal and the service now reports internal or
        /// nothing. For example, if the message said internal but the service now reports remote,
        /// this is false and in-progress statuses stop.
        /// </summary>
        private bool IsAgentInternal => AgentStatus == AgentStatus.ReadyForInternalDeployments &&
                                        (Service.GetCurrentAgentStatus() ?? AgentStatus.ReadyForInternalDeployments) ==
                                        AgentStatus.ReadyForInternalDeployments;

        public bool IsLibraryPackage => LibraryVersionId != null;
        private ITargetInfo LastTargetInfo { get; set; }
        private LibraryPackageVersionId LibraryVersionId { get; }
        private IRunner Runner => _runner.Value;

        public override string ToString() => GetType().Name + " Target:" + SourceConfig.HostName + " Package:" +
                                             PackageName;

        /// <summary>
        /// Builds a fresh config with a null host name and copies in the source's runner name,
        /// timeout, file, credential, diagnostic and condition settings. Conditions go in this
        /// order: local, then target, then the package's own. The steps are converted starting at
        /// StartAtStepId, from whatever PackageDefinition holds when this first runs.
        /// </summary>
        [NotNull]
        private IRunner CreateRunner()
        {
            var config = SourceConfig;
            var result = new AgentRunnerConfig(null, config.RunnerName, config.Timeout);

            // A continue message carries a saved status, and AgentRunnerConfig.CreateStatus
            // rebuilds the runner's status from it.
            if (StartMessage is ContinueDeploymentMessage continueMessage)
            {
                result.ContinueStatus = continueMessage.Status;
            }

            result.Files.Set(true, config.Files.BandwidthThrottlePercent);
            result.Files.MaxOutputSize = config.Files.MaxOutputSize;
            // Expands environment variables in the new config's own target path defaults. The
            // local share name is passed as both the first and third argument.
            result.TargetPaths.Set(Environment.ExpandEnvironmentVariables(result.TargetPaths.LocalShareName),
                Environment.ExpandEnvironmentVariables(result.TargetPaths.SubFolder),
                Environment.ExpandEnvironmentVariables(result.TargetPaths.LocalShareName));

            result.Authentication.RunAs = config.Authentication.RunAs;
            result.Authentication.SetCredentials(config.Authentication.UserName, config.Authentication.Password);
            result.Diagnostics.SetLogInfo(config.Diagnostics.InstanceName);
            result.Conditions.AddRange(config.Conditions.LocalConditions);
            result.Conditions.AddRange(config.Conditions.TargetConditions);
            result.Conditions.AddRange(PackageDefinition.Conditions.Select(item => item.ConditionTester));
            result.Steps.AddRange(Program.Info.Resolve<IPackageStepService>().Convert(PackageDefinition.Steps, StartAtStepId));
            return result.CreateRunner();
        }

        /// <summary>
        /// Download errors never leave Run. Each one is added to the source config's conditions as
        /// a DownloadFailedCondition, and the runner is still processed.
        /// </summary>
        public void Run()
        {
            try
            {
                try
                {
                    if (AgentStatus == AgentStatus.ReadyForRemoteDeployments)
                    {
                        // Empties the repository before downloading, so no files from an earlier
                        // package stay next to the new one.
                        PackageDownloader.Cleanup();
                        PackageDefinition.UpdateFrom(new PackageDownloader(LibraryVersionId).DownloadAndExtract());
                    }
                }
                catch (Exception ex)
                {
                    SourceConfig.Conditions.Add(new DownloadFailedCondition(ex));
                }
            }
            catch (Exception ex)
            {
                SourceConfig.Conditions.Add(new DownloadFailedCondition(ex));
            }

            try
            {
                // The triggers stop only if Process returns normally. If it throws, the error is
                // logged and the triggers run until Dispose.
                Runner.Process();
                PendingMessageTrigger.Stop();
                StatusTrigger.Stop();
            }
            catch (Exception ex)
            {
                Log.Current.Error(ex);
            }
            finally
            {
                // The repository is emptied whether processing succeeded or not.
                PackageDownloader.Cleanup();
            }

            // Sends the final status, unless it is the same status and target objects that were
            // sent last time.
            UpdateStatus();
        }

        /// <summary>
        /// Runs every five seconds. It persists a ContinueDeploymentMessage holding the current
        /// runner status, so the deployment can be rebuilt from that status. A failure is logged at
        /// debug level and tried again on the next tick, and the status timer is started again
        /// after every successful save.
        /// </summary>
        private void SavePendingRequestMessage()
        {
            try
            {
                Service.SavePendingDeploymentMessage(new ContinueDeploymentMessage(StartMessage, Runner.GetStatus()));
                StatusTrigger.Start();
            }
            catch (Exception ex)
            {
                Log.Current.Debug(ex);
            }
        }

        // Synchronized: the status trigger's timer thread and the run thread both call this.
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void UpdateStatus()
        {
            // Nothing is sent while the run is unfinished on a non-internal agent. Nothing is sent
            // either when the runner returns the same status and target instances as the last
            // message.
            var status = Runner.GetStatus();
            var target = Runner.TargetInfo;

            if (!(status.IsFinished || IsAgentInternal)) return;
            if (ReferenceEquals(status, _lastStatus) && ReferenceEquals(target, LastTargetInfo)) return;

            // The first sent status that contains a finished step keeps its output and records its
            // number; every later status clears it. For example, step "3" finishing before tick A
            // is sent with its output at A and without it at B.
            foreach (var step in status.Steps.Where(item => item.Finished != null))
            {
                if (StepOutputSentToServer.Contains(step.Number))
                {
                    step.ClearOutput();
                }
                else
                {
                    StepOutputSentToServer.Add(step.Number);
                }
            }

            Service.SendStatus(new StatusMessage(Id, status, target, Interlocked.Increment(ref _updateStatusSerial)));
            // The last status and target are recorded only after SendStatus returns.
            _lastStatus = status;
            LastTargetInfo = target;
        }

        /// <summary>
        /// Cancels the runner, building it first if it does not exist yet.
        /// </summary>
        public void Abort()
        {
            Runner.Cancel();
        }

        public void ExecuteIntegration(string command, Transfer transfer)
        {
            IntegrationServer.Current.Execute(command, transfer);
        }

        /// <summary>
        /// Timers go first so no callback touches the runner while it is being disposed.
        /// </summary>
        public void Dispose()
        {
            PendingMessageTrigger.Dispose();
            StatusTrigger.Dispose();
            Runner?.Dispose();
        }

        /// <summary>
        /// Runner config whose only addition is an optional saved status to start from.
        /// </summary>
        private sealed class AgentRunnerConfig : RunnerConfig
        {
            public AgentRunnerConfig(string hostName, string runnerName, TimeSpan timeout) : base(hostName, runnerName, timeout)
            {
            }

            public IRunnerStatus ContinueStatus { get; set; }

            /// <summary>
            /// Without a saved status the base builds a new one. With one, the status is serialized
            /// and deserialized again with the runner as context, which gives this runner its own
            /// instance instead of the one held by the message. Bytes that start with a gzip header
            /// are decompressed first.
            /// </summary>
            protected override IRunnerStatus CreateStatus(IRunner runner)
            {
                if (ContinueStatus == null) return base.CreateStatus(runner);
                var streamer = new Streamer();
                var bytes = streamer.Serialize(ContinueStatus);
                if (Compression.IsGzipBytes(bytes))
                {
                    bytes = Compression.DecompressFromGzip(bytes);
                }

                using (streamer.SetContext(runner))
                {
                    return streamer.Deserialize<IRunnerStatus>(bytes, false);
                }
            }
        }

        /// <summary>
        /// Lets an inventory collection condition act as a target-free ICondition, checking whether
        /// the local computer belongs to the collection.
        /// </summary>
        private sealed class CollectionConditionTester : ICondition
        {
            private readonly ICollectionCondition Condition;
            private readonly RunningDeploymentOnAgent Deployment;

            public CollectionConditionTester(RunningDeploymentOnAgent deployment, ICollectionCondition condition)
            {
                Condition = condition;
                Deployment = deployment;
            }

            public bool RequiresTarget => false;
            public bool IsEnabled => Condition.ConditionMode != CollectionConditionMode.DisableCondition;

            public ITestResult Test(ITargetInfo _)
            {
                var testName = DeployAppStrings.Condition_Display_Collection_Membership;

                try
                {
                    // Disabled mode passes, just as IsEnabled reports it off.
                    if (Condition.ConditionMode == CollectionConditionMode.DisableCondition) return TestResult.Passed();

                    var memberOf = Deployment.Service.GetComputerIsMemberOfCollection(
                        Condition.InventoryCollectionId);
                    // The placeholder takes "not " or nothing. For a host WS01 that is missing
                    // from the collection under OnlyDeployWhenMembershipIs, the message reads
                    // "WS01 is not member of the Inventory collection".
                    var formatString = Network.GetLocalHostName() + " is {0}member of the Inventory collection";

                    // Any mode not listed falls through to a pass.
                    switch (Condition.ConditionMode)
                    {
                        case CollectionConditionMode.OnlyDeployWhenMembershipIs:

                            if (!memberOf)
                            {
                                return TestResult.Failed(testName, formatString.FormatWith("not "));
                            }

                            break;
                        case CollectionConditionMode.DoNotDeployWhenMembershipIs:

                            if (memberOf)
                            {
                                return TestResult.Failed(testName, formatString.FormatWith(""));
                            }

                            break;
                    }

                    return TestResult.Passed();
                }
                catch (Exception ex)
                {
                    // Errors such as a failed membership query are logged as warnings and become a
                    // failed result instead of an exception.
                    ex = ex.StripWrapperExceptions();
                    Log.Current.Warning(ex);

                    return TestResult.Failed("Unable to Verify Collection Membership Condition", ex.Message);
                }
            }
        }

        /// <summary>
        /// The same sibling backs both installation interfaces. It always reports installed,
        /// enterprise and compatible, takes its version from the service session, and forwards
        /// commands tagged with the deployment id.
        /// </summary>
        private sealed class Sibling : IInventoryInstallation, ISiblingInstallation
        {
            private readonly RunningDeploymentOnAgent Deployment;
            private readonly OnDemand<IInventoryFeatures> _features;

            public Sibling(RunningDeploymentOnAgent deployment)
            {
                Deployment = deployment;
                _features = new OnDemand<IInventoryFeatures>(() => new InventoryFeatures(this));
            }

            public bool IsInstalled => true;
            public bool IsEnterpriseMode => true;
            public bool IsCompatibleMode => true;
            public Version Version => Deployment.Service.Session.SiblingVersion;

            public IInventoryFeatures Features => _features.Value;

            /// <summary>
            /// The explicit interface hands back the same lazily built features object.
            /// </summary>
            ISiblingFeatures ISiblingInstallation.Features => Features;

            public Transfer Execute(string command, Transfer input)
            {
                return Deployment.Service.ExecuteIntegration(command, input, Deployment.Id);
            }
        }

        private sealed class PackageDownloader
        {
            public static readonly DirectoryInfo RepositoryFolder;
            private readonly LibraryPackageVersionId VersionId;
            /// <summary>
            /// Runs once, on first use. It puts the Repository folder next to the entry assembly,
            /// empties it if present and creates it.
            /// </summary>
            static PackageDownloader()
            {
                RepositoryFolder = FileSystem.GetFolder(new DirectoryInfo(AppInfo.Entry.AssemblyDirectory), "Repository");
                Cleanup();
                RepositoryFolder.Create();
            }

            public static void Cleanup()
            {
                if (RepositoryFolder.Exists)
                {
                    LogFilesInRepo("Deleting files");
                    FileSystem.EmptyDirectory(RepositoryFolder.FullName);
                }
            }

            /// <summary>
            /// Lists the repository's files in the debug log, only in QA mode.
            /// </summary>
            private static void LogFilesInRepo(string action)
            {
                if (AppInfo.IsQAMode)
                {
                    var files = FileSystem.GetAllFiles(RepositoryFolder.FullName, null);
                    Log.Current.Debug(CommonEventIds.Debug.PackageLibraryRepo,
                        action + "-" + RepositoryFolder.FullName + Environment.NewLine + string.Join(", ", files));
                }
            }

            public PackageDownloader(LibraryPackageVersionId versionId)
            {
                VersionId = versionId;
            }

            /// <summary>
            /// Asks the subscription server for this version with the Agent source and reads the
            /// DownloadUrl element. The package is saved to a temporary .pdqpkg file that is
            /// disposed with the using block. If DownloadUrl is missing, extraction still runs on
            /// the temp file.
            /// </summary>
            public PackageDefinition DownloadAndExtract()
            {
                var link =
                    SubscriptionServer.Current.GetXml("PackageLibrary",
                        $"PackageVersionId={VersionId}&Source={LibraryRequestSource.Agent}").Element("DownloadUrl");
                using (var file = TempFolder.User.Process.GetTempFileName(".pdqpkg", true))
                {
                    if (link != null)
                    {
                        using (var client = new WebClient())
                        {
                            PublicZALVOTOCloud.PrepareClient(client);
                            client.DownloadFile(link.Value, file.FullName);
                        }
                    }

                    var pkg = ImporterServer.Current.ExtractZalvotoPkg(file.FullName);

                    // Import options: nothing is saved, display settings are ignored and RunAs is
                    // cleared. Only Package results are kept.
                    var dict = new Dictionary<string, string>();
                    dict["DoNotSave"] = "true";
                    dict["IgnoreDisplaySettings"] = "true";
                    dict["RunAs"] = null;

                    var packageResult =
                        Importer.Import(pkg, null, dict, new[] { "Package" })
                            .OfType<Package>()
                            .AsList();
                    // First throws when the import yields no package, and Run records that as a
                    // download failure.
                    var extractedPackage = packageResult.First();
                    LogFilesInRepo("After import of " + extractedPackage.Name);

                    return extractedPackage.Definition;
                }
            }
        }
    }

    /// <summary>
    /// Condition that stands for a failed download. It is always enabled, needs no target, and its
    /// Test never returns normally because it rethrows the stored exception.
    /// </summary>
    public class DownloadFailedCondition : ICondition
    {
        private readonly Exception Error;

        public DownloadFailedCondition(Exception ex)
        {
            Error = ex;
        }

        public bool IsEnabled => true;
        public bool RequiresTarget => false;

        public ITestResult Test(ITargetInfo target)
        {
            Error.Rethrow();
            throw Error;
        }
    }
}
