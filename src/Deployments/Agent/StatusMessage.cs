/*
 * Streamable message that carries one deployment's runner status, target info and a rising serial
 * number. ToString shows the status and the local time of day at which the message was created.
 */
using System;
using QuabeNix.Runner;
using QuabeNix.Serialization;

namespace QuabeNix.ZALVOTODeploy.Deployments.Agent
{
    [Streamable]
    public sealed class StatusMessage : Message
    {
        [UsedImplicitly]
        private StatusMessage() {}
        
        public StatusMessage(Guid id, IRunnerStatus status, ITargetInfo targetInfo, int serial) : base(id)
        {
            Status = status;
            TargetInfo = targetInfo;
            Serial = serial;
        }

        [Streamable]
        public IRunnerStatus Status { get; }
        [Streamable]
        public int Serial { get; }

        [Streamable]
        public ITargetInfo TargetInfo { get; }

        public override string ToString()
        {
            return $"{Status} {Created.AsLocalTime().TimeOfDay}";
        }
    }
}
