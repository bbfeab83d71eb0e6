using System.Linq;
using QuabeNix.QA;
using QuabeNix.Service;

namespace QuabeNix.ZALVOTODeploy.QA.Heartbeat
{
    /// <summary>Test and force a computer to heartbeat</summary>
    [PublicAPI]
    class SetHeartbeatCommand : QAServiceCommand
    {
        /// <summary>Name of the computer to send the heartbeat immediate</summary>
        public string Computer { get; set; }

        protected override void Execute()
        {
            // Throws if no heartbeat thread exists; only the first one registered receives the
            // computer.
            ServiceThread.AllThreads.OfType<StartHeartbeatScheduledDeployments>().First().AddQaHeartbeatComputer(Computer);
        }
    }
}
