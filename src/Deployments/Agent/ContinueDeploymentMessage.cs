/*
 * Copies a start message and adds a runner status. RunningDeploymentOnAgent saves one of these
 * every few seconds, and when it is handed one it rebuilds its runner's status from it.
 */
using QuabeNix.Runner;
using QuabeNix.Serialization;

namespace QuabeNix.ZALVOTODeploy.Deployments.Agent
{
    [Streamable]
    internal class ContinueDeploymentMessage : StartDeploymentMessage
    {
        public ContinueDeploymentMessage(StartDeploymentMessage startMessage, IRunnerStatus status) : base(startMessage)
        {
            Status = status;
        }

        [Streamable]
        public IRunnerStatus Status { get; }

        [UsedImplicitly]
        private ContinueDeploymentMessage() {}
    }
}
