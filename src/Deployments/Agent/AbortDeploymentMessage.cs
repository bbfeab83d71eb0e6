/*
 * A streamable request that carries only a deployment id and a host name and adds nothing to its
 * base; the private parameterless constructor is there for deserialization.
 */
using System;
using QuabeNix.Data;
using QuabeNix.Diagnostics;
using QuabeNix.Serialization;

namespace QuabeNix.ZALVOTODeploy.Deployments.Agent
{
    [Streamable]
    public class AbortDeploymentMessage : RequestMessage
    {
        public AbortDeploymentMessage(Guid id, string hostName) : base(id, hostName)
        {
        }

        [UsedImplicitly]
        private AbortDeploymentMessage()
        {
        }
    }
}
