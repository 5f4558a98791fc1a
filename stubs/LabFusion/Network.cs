// Stand-in for LabFusion (BONELAB's multiplayer mod): serialization, relays, routes and received messages in one process.
using System;
using System.Collections.Generic;
using System.IO;
using LabFusion.Network.Serialization;
using UnityEngine;

namespace LabFusion.Network.Serialization
{
    public interface INetSerializable
    {
        int? GetSize();
        void Serialize(INetSerializer serializer);
    }

    public interface INetSerializer
    {
        bool IsReader { get; }
        void SerializeValue(ref byte value);
        void SerializeValue(ref ushort value);
        void SerializeValue(ref float value);
        void SerializeValue(ref Vector3 value);
    }

    /// <summary>Reads or writes values in order over a byte stream.</summary>
    public sealed class NetSerializer : INetSerializer
    {
        private readonly BinaryReader _reader;
        private readonly BinaryWriter _writer;
        private readonly MemoryStream _stream;

        private NetSerializer(MemoryStream stream, bool reading)
        {
            _stream = stream;
            if (reading) _reader = new BinaryReader(stream);
            else _writer = new BinaryWriter(stream);
        }

        public bool IsReader => _reader != null;

        public static byte[] Write(INetSerializable data)
        {
            var serializer = new NetSerializer(new MemoryStream(), false);
            data.Serialize(serializer);
            return serializer._stream.ToArray();
        }

        public static T Read<T>(byte[] bytes) where T : INetSerializable, new()
        {
            var data = new T();
            data.Serialize(new NetSerializer(new MemoryStream(bytes), true));
            return data;
        }

        public void SerializeValue(ref byte value) { if (IsReader) value = _reader.ReadByte(); else _writer.Write(value); }
        public void SerializeValue(ref ushort value) { if (IsReader) value = _reader.ReadUInt16(); else _writer.Write(value); }
        public void SerializeValue(ref float value) { if (IsReader) value = _reader.ReadSingle(); else _writer.Write(value); }
        public void SerializeValue(ref Vector3 value)
        {
            SerializeValue(ref value.x);
            SerializeValue(ref value.y);
            SerializeValue(ref value.z);
        }
    }
}

namespace LabFusion.Network
{
    public static class NetworkInfo
    {
        /// <summary>True while a server runs; the stand-in driver starts and stops it.</summary>
        public static bool HasServer { get; internal set; }
    }

    public sealed class MessageRoute { }

    public static class CommonMessageRoutes
    {
        public static readonly MessageRoute ReliableToOtherClients = new MessageRoute();
        public static readonly MessageRoute UnreliableToOtherClients = new MessageRoute();
    }

    public enum NativeMessageTag : byte { EntityPoseUpdate = 1, ObjectDetach = 3, SpawnResponse = 4, DespawnResponse = 5 }

    /// <summary>A message this client sent: the other clients are not in this process, so it stays here.</summary>
    public sealed class RelayedMessage
    {
        public Type Handler;
        public NativeMessageTag? Tag;
        public byte[] Bytes;

        public T Read<T>() where T : INetSerializable, new() => NetSerializer.Read<T>(Bytes);
    }

    public static class MessageRelay
    {
        public static readonly List<RelayedMessage> Outbox = new List<RelayedMessage>();

        /// <summary>
        /// The route argument is ignored in this stub, so every message is added to the Outbox.
        /// LabFusion instead sends the message to the clients the route names, over the route's
        /// reliable or unreliable channel.
        /// </summary>
        public static void RelayModule<TMessage, TData>(TData data, MessageRoute route)
            where TMessage : LabFusion.SDK.Modules.ModuleMessageHandler where TData : INetSerializable
            => Outbox.Add(new RelayedMessage { Handler = typeof(TMessage), Bytes = NetSerializer.Write(data) });

        /// <summary>
        /// As in RelayModule, the route plays no part here.
        /// </summary>
        public static void RelayNative<TData>(TData data, NativeMessageTag tag, MessageRoute route) where TData : INetSerializable
            => Outbox.Add(new RelayedMessage { Tag = tag, Bytes = data != null ? NetSerializer.Write(data) : Array.Empty<byte>() });
    }

    public struct ReceivedMessage
    {
        private readonly byte[] _bytes;

        public ReceivedMessage(byte? sender, byte[] bytes)
        {
            Sender = sender;
            _bytes = bytes;
        }

        public byte? Sender { get; }

        public T ReadData<T>() where T : INetSerializable, new() => NetSerializer.Read<T>(_bytes);
    }

    public abstract class NativeMessageHandler
    {
        protected abstract void OnHandleMessage(ReceivedMessage received);

        internal void Handle(ReceivedMessage received) => OnHandleMessage(received);
    }

    public sealed class EntityPlayerData : INetSerializable
    {
        public LabFusion.Entities.NetworkEntityReference Entity;
        public byte PlayerID;

        public int? GetSize() => 3;

        public void Serialize(INetSerializer serializer)
        {
            ushort id = Entity?.ID ?? 0;
            serializer.SerializeValue(ref PlayerID);
            serializer.SerializeValue(ref id);
            Entity = new LabFusion.Entities.NetworkEntityReference(id);
        }
    }

    /// <summary>The server's handling of a request for an entity's ownership: the requester becomes its owner (the owner lock is the requesting client's, checked before it asks).</summary>
    public sealed class EntityOwnershipRequestMessage : NativeMessageHandler
    {
        /// <summary>The server receives a player's request for the entity.</summary>
        internal static void Receive(byte requester, LabFusion.Entities.NetworkEntity entity)
        {
            var request = new EntityPlayerData { Entity = new LabFusion.Entities.NetworkEntityReference(entity), PlayerID = requester };
            new EntityOwnershipRequestMessage().Handle(new ReceivedMessage(requester, NetSerializer.Write(request)));
        }

        protected override void OnHandleMessage(ReceivedMessage received)
        {
            EntityPlayerData data = received.ReadData<EntityPlayerData>();
            LabFusion.Entities.NetworkEntity entity = LabFusion.Entities.NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(data.Entity.ID);
            LabFusion.Player.PlayerID player = LabFusion.Player.PlayerIDManager.GetPlayerID(data.PlayerID);
            if (entity == null || player == null) return;
            entity.SetOwner(player);
        }
    }
}

namespace LabFusion.SDK.Modules
{
    public abstract class ModuleMessageHandler
    {
        protected abstract void OnHandleMessage(LabFusion.Network.ReceivedMessage received);

        internal void Handle(LabFusion.Network.ReceivedMessage received) => OnHandleMessage(received);
    }

    public static class ModuleMessageManager
    {
        internal static readonly Dictionary<Type, ModuleMessageHandler> Handlers = new Dictionary<Type, ModuleMessageHandler>();

        public static void RegisterHandler<T>() where T : ModuleMessageHandler, new() => Handlers[typeof(T)] = new T();

        public static ModuleMessageHandler GetHandlerByType(Type type) => Handlers.TryGetValue(type, out var handler) ? handler : null;
    }
}
