/*
 * Base type for deployment messages exchanged with a sibling installation. Each message carries an
 * id and a UTC creation time. PrepareForSibling wraps the streamed, encrypted message in a
 * transfer tagged with its runtime type name and the entry application version.
 */
using System;
using QuabeNix;
using QuabeNix.Data;
using QuabeNix.Integration;
using QuabeNix.Serialization;

namespace QuabeNix.ZALVOTODeploy.Deployments.Agent
{
    [Streamable]
    public abstract class Message
    {
        [Streamable]
        public Guid Id { get; }

        [Streamable]
        public DateTime Created { get; }

        protected Message(Guid id) : this(id, DateTime.UtcNow)
        {
        }

        protected Message(Guid id, DateTime created)
        {
            Id = id;
            Created = created;
        }

        public virtual Transfer PrepareForSibling(Streamer streamer)
        {
            var message = new TransferMap(GetType().Name);
            var binDataBytes = streamer.Serialize(this);
            // The serialized bytes are encrypted before they go into the map, so the receiver must
            // decrypt them before deserializing.
            var binDataBytesEncrypted = IntegrationServer.Current.EncryptForSibling(binDataBytes);
            message.Add("Data", binDataBytesEncrypted, true);
            message.Add("Version", AppInfo.Entry.Version.ToString(), true);
            return message;
        }

        [UsedImplicitly]
        protected Message(){}

        protected Message(Message source)
        {
            Id = source.Id;
        }
    }
}
