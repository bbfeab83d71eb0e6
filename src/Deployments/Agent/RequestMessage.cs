/*
 * Base for streamable requests aimed at one host. It adds a host name to the message id, keeps
 * that name through the copy constructor, and writes both into the transfer built for the sibling.
 */
using System;
using QuabeNix.Data;
using QuabeNix.Diagnostics;
using QuabeNix.Serialization;

namespace QuabeNix.ZALVOTODeploy.Deployments.Agent
{
    [Streamable]
    public abstract class RequestMessage : Message
    {
        protected RequestMessage(Guid id, string hostName) : base(id)
        {
            HostName = hostName;
        }

        [UsedImplicitly]
        protected RequestMessage()
        {
        }

        protected RequestMessage(RequestMessage source) : base(source)
        {
            HostName = source.HostName;
        }

        [Streamable]
        public string HostName { get; }

        private static ITracer Tracer => Program.Info.Tracer;

        public override Transfer PrepareForSibling(Streamer streamer)
        {
            var result = base.PrepareForSibling(streamer);
            result.Add("HostName", HostName, true);
            // The message id is sent a second time under PrivateMessageKey, in the Guid's default
            // string form.
            result.Add("PrivateMessageKey", Id.ToString(), true);
            return result;
        }
    }
}
