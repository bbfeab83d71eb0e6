/*
 * Runs one deployment by handing it to an external agent and tracking it here until it ends.
 * Process subscribes to agent responses and scan notices, sends a StartDeploymentMessage, then
 * blocks until FinishedTrigger is set or the token is cancelled. Incoming transfers are filtered
 * by this runner's Id, decrypted and queued, and ProcessResponses folds status updates into the
 * shared Status and sets the trigger once it reports finished. Cancelling, whether through Cancel
 * or the timeout check, sends an abort message to the agent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using QuabeNix;
using QuabeNix.Agent;
using QuabeNix.Containers;
using QuabeNix.Data;
using QuabeNix.Integration;
using QuabeNix.ZALVOTODeploy.Packages;
using QuabeNix.ZALVOTODeploy.Integration;
using QuabeNix.Protocol;
using QuabeNix.Runner;
using QuabeNix.Serialization;
using QuabeNix.Threading;

namespace QuabeNix.ZALVOTODeploy.Deployments.Agent
{
    internal class RunningDeploymentOnBackgroundService : IRunner
    {
        private const int ERROR_LOGON_FAILURE = 1326;

        [NotNull]
        public DeploymentId DeploymentId { get; }
        /// <summary>
        /// Received messages are queued here and handed in batches to ProcessResponses.
        /// </summary>
        private readonly BatchProcessingQueue<Message> Responses;
        public readonly PackageStepId StartAtStepId;
        public readonly Package Package;
        public Guid Id { get; } = Guid.NewGuid();
        [NotNull] private readonly Timer TimeoutTimer; // If the DeployService is stopped incorrectly, TimeoutTimer will eventually abort all the affected deployments.
        private TargetHostName HostName { get; }
        private CancellationTokenSource CancellationTokenSource { get; }
        /// <summary>
        /// Set when Status reports finished or when a protocol error ends the run; Process waits on
        /// it.
        /// </summary>
        private readonly AutoResetEvent FinishedTrigger = new AutoResetEvent(false);
        public RunnerConfig Config { get; }
        [CanBeNull] public PackageDefinition PackageDefinition { get; }
        [NotNull]
        private readonly Stopwatch RunTimer = new Stopwatch();
        private IRunnerStatus Status { get; }
        private static QuabeNix.Diagnostics.ITracer Tracer { get { return Program.Info.Tracer; } }
        IRunnerStatus IRunner.GetStatus() => Status;
        public CancellationToken CancellationToken => CancellationTokenSource.Token;

        IRunnerConfig IRunner.Config { get { return Config; } }

        public RunningDeploymentOnBackgroundService( DeploymentId deploymentId, RunnerConfig config, Package package, PackageDefinition packageDefinition, PackageStepId startAtStepId, AgentStatus agentStatus)
        {
            DeploymentId = deploymentId;
            CancellationTokenSource = new CancellationTokenSource();
            // The callback is registered first, so every cancellation, whether from Cancel or from
            // the timeout check, sends an abort to the agent.
            CancellationToken.Register(SendAbortToAgent);
            Config = config;
            Status = Program.Info.Resolve<IRunner, IRunnerStatus>(this);
            TargetInfo = Program.Info.Resolve<IRunner, ITargetInfo>(this);
            Package = package;
            PackageDefinition = packageDefinition;
            StartAtStepId = startAtStepId;
            Responses = new BatchProcessingQueue<Message>(ProcessResponses);
            AgentStatus = agentStatus;
            HostName = new TargetHostName(Config.ResolvedHostName);

            // The timer drives TimeoutCheck. It is started with five seconds here and stopped once
            // a timeout has cancelled the run.
            TimeoutTimer = new Timer(_ => TimeoutCheck());
            TimeoutTimer.Start(TimeSpan.FromSeconds(5));
        }

        /// <summary>
        /// RunTimer only counts from the start message or from the first non-pending status, so
        /// time spent waiting before that never counts. With a Config.Timeout of 60 seconds, the
        /// run is treated as timed out once more than 90 seconds have elapsed.
        /// </summary>
        private bool IsTimedOut => RunTimer.Elapsed.TotalSeconds > Config.Timeout.TotalSeconds * 1.5;

        private void TimeoutCheck()
        {
            if (IsTimedOut)
            {
                Cancel();
                TimeoutTimer.Stop();
            }
        }

        /// <summary>
        /// Forwards a scan-finished notice to the agent. An item matches if its HostName is empty
        /// or equals this runner's host, and the first match ends the loop. The whole transfer is
        /// sent only when AgentStatus is not Connected.
        /// </summary>
        private void ScanFinished(Transfer transfer)
        {
            foreach (var item in transfer.ListItems)
            {
                var hostName = item["HostName"].StringValue;
                if(!hostName.IsEmpty() && !HostName.Equals(hostName))
                    continue;
                if (!AgentStatus.IsNotOneOf(AgentStatus.Connected)) break;
                SendMessage(new IntegrationRequest(Id, Config.ResolvedHostName, nameof(NotifyScanFinished), transfer));
                break;
            }
        }

        string IRunner.ExecPath { get { throw new NotSupportedException(); } }
        public ITargetInfo TargetInfo { get; }
        public bool IsAborting => Status.IsAborting;
        public Exception Error => Status.Error;
        public bool IsFinished => Status.IsFinished;
        public IOperatingSystemInfo TargetOsInfo => TargetInfo.OperatingSystem;
        public AgentStatus AgentStatus { get; }

        public void Cancel() => CancellationTokenSource.SafeCancel();

        public void Process()
        {
            // The handlers are attached before the start message is sent so that an early reply is
            // not lost. They are detached in finally on every exit path.
            DeployResponseFromAgent.Response.Published += ResponseReceived;
            NotifyScanFinished.ScanFinished += ScanFinished;

            try
            {
                // If the resolved status is already finished, nothing is sent and there is no
                // wait.
                if (Status.IsFinished) return;

                SendMessage(new StartDeploymentMessage(this));
                RunTimer.Start();
                // Blocks until ProcessResponses or ResponseReceived sets the trigger; cancellation
                // throws OperationCanceledException instead.
                FinishedTrigger.AsTask().Wait(CancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Only a timeout records an error here; a plain Cancel returns without changing
                // Status.
                if(IsTimedOut) Status.FinishError(Errors.GetTimeoutException(Status.Steps.LastOrDefault()?.Definition));
            }
            finally
            {
                DeployResponseFromAgent.Response.Published -= ResponseReceived;
                NotifyScanFinished.ScanFinished -= ScanFinished;
            }
        }

        public void Dispose()
        {
            CancellationTokenSource.Dispose();
            TimeoutTimer.Dispose();
        }

        private void ProcessResponses(IReadOnlyList<Message> batch)
        {
            foreach (var message in batch)
            {
                switch (message)
                {
                    case StatusMessage status:
                        IRunnerStatus originalStatus = status.Status;
                        // If a connected agent's status has Win32 error 1326 in the inner
                        // exception, it is rewrapped as ExternalAgentAuthenticationException. The
                        // wrapper keeps the original status for every other member.
                        if (AgentStatus == AgentStatus.Connected && status.Status.Error?.InnerException?.IsWin32Error(ERROR_LOGON_FAILURE) is true)
                            originalStatus = new RunnerStatus(status.Status,new ExternalAgentAuthenticationException(originalStatus.Error));
                        Status.UpdateFrom(originalStatus);
                        TargetInfo.UpdateFrom(status.TargetInfo);

                        // Start is skipped when the timer is already running, since Process may
                        // have started it after sending.
                        if (Status.Stage != RunnerStage.Pending && RunTimer.IsRunning.IsNot(true))
                            RunTimer.Start();
                        break;
                    
                    case IntegrationRequest notification:
                        var transfer = notification.Transfer;
                        // Integration requests from the agent are replayed on this installation by
                        // type name and data.
                        ZALVOTOSiblingInstallation.Current.Execute(transfer.TypeName, transfer["Data"]);
                        break;
                    case ExternalAgentStartedMessage startedMessage:
                        // The start notice carries only a start time. The RunnerStatus built from
                        // it reports default values for everything else.
                        Status.UpdateFrom(new RunnerStatus(startedMessage.Created));
                        break;
                }
                // Checked after each message, so a finishing status releases Process even if more
                // messages follow in the batch.
                if (Status.IsFinished) FinishedTrigger.Set();
            }
        }

        private void ResponseReceived(Transfer input)
        {
            // There's two kinds of response we're READING from the service to the agent. Check for the external start message and send only if it's for this deployment..
            if (input.IsMap)
            {
                // Map transfers are start notices. Their Id is compared with this runner's Id, not
                // DeploymentId, and maps for other runners are dropped.
                var deploymentId = input["Id"].StringValue.AsGuid();

                if (deploymentId == Id)
                {
                    var startTime = input["Started"].StringValue.AsDateTime();
                    Responses.Enqueue(new ExternalAgentStartedMessage(deploymentId, startTime));
                    return;
                }
                return;
            }
             // Any other transfer is a binary payload: decrypted from the sibling, gunzipped when
             // it has a gzip header, then deserialized.
             var bytes = input.BinaryValue.ToArray();

             var unwrappedBytes = IntegrationServer.Current.DecryptFromSibling(bytes);
             if (unwrappedBytes.IsGzipBytes())
                 unwrappedBytes = unwrappedBytes.DecompressFromGzip();

             var response = new Streamer().Deserialize<object>(unwrappedBytes, false);
             // Messages for other runners are ignored. A ProtocolError ends this run with an error
             // directly, without going through the queue, unless the run has already finished.
             if (response is Message message && Id == message.Id)
                 Responses.Enqueue(message);
             else if (response is ProtocolError error && !Status.IsFinished)
             {
                 Status.FinishError(error.AsException());
                 FinishedTrigger?.Set();
             }
        }

        /// <summary>
        /// Invoked by the token registration when the run is cancelled.
        /// </summary>
        private void SendAbortToAgent() => SendMessage(new AbortDeploymentMessage(Id, Config.ResolvedHostName));

        private void SendMessage(Message message) => AgentDeployService.SendDeployWithAgent(message);

        public override string ToString() => $"RunningDeploymentOnBackgroundService: {Config.HostName}";

        /// <summary>
        /// Adapter status used in two ways: wrapping another status with a replacement Error, or
        /// carrying only a start time. Members read through to the wrapped status and fall back to
        /// defaults when there is none: Stage Finished, flags false, no steps.
        /// </summary>
        private sealed class RunnerStatus : IRunnerStatus
        {
            [CanBeNull]
            private readonly IRunnerStatus Status;

            [CanBeNull]
            public Exception Error { get; }

            public RunnerStatus(IRunnerStatus source, RunnerException ex)
            {
                Status = source;
                Started = source.Started;
                Error = ex;
            }

            public RunnerStatus(DateTime started) => Started = started;

            public void UpdateFrom(IRunnerStatus source) => Status?.UpdateFrom(source);

            public DateTime? Finished => Status?.Finished;
            public bool IsAborting => Status?.IsAborting ?? false;
            public bool IsFailed => Status?.IsFailed ?? false;
            public bool IsFinished => Status?.IsFinished ?? false;
            public RunnerStage Stage => Status?.Stage ?? RunnerStage.Finished;
            public DateTime Started { get; }
            public IReadOnlyList<IStepStatus> Steps => Status?.Steps ?? EmptyArray<IStepStatus>.Instance;
            public void FinishError(Exception ex) => Status?.FinishError(ex);
            public void FinishSuccess() => Status?.FinishSuccess();
        }
    }
}
