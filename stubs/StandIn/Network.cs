// Stand-in driver (LabFusion's server): players join and leave, entities register, and messages from other players arrive.
using System;
using System.Linq;
using Il2CppSLZ.Marrow.Interaction;
using LabFusion.Data;
using LabFusion.Entities;
using LabFusion.Marrow.Extenders;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using LabFusion.Utilities;
using UnityEngine;

namespace StandIn
{
    public static class Network
    {
        /// <summary>Starts a server with the local player; the local rig, when built, is the local player's.</summary>
        public static void StartServer(byte localSmallId = 0, ulong localPlatformId = 1)
        {
            NetworkInfo.HasServer = true;
            PlayerIDManager.LocalSmallID = localSmallId;
            var id = new PlayerID(localSmallId, localPlatformId);
            PlayerIDManager.PlayerIDs.Add(id);
            Rig local = Level.Local;
            NetworkPlayer.Players.Add(new NetworkPlayer(id, local == null ? null : References(local)));
        }

        /// <summary>Another player joins with a rig at the position.</summary>
        public static Rig Join(byte smallId, ulong platformId, Vector3 position)
        {
            Rig rig = Level.BuildRig("Player " + smallId, position);
            var id = new PlayerID(smallId, platformId);
            PlayerIDManager.PlayerIDs.Add(id);
            NetworkPlayer.Players.Add(new NetworkPlayer(id, References(rig)));
            MultiplayerHooking.PlayerJoined(id);
            return rig;
        }

        public static NetworkPlayer GetPlayer(byte smallId) => NetworkPlayerManager.TryGetPlayer(smallId, out NetworkPlayer player) ? player : null;

        /// <summary>The player leaves: the hook fires and the rig goes away.</summary>
        public static void Leave(byte smallId)
        {
            PlayerID id = PlayerIDManager.GetPlayerID(smallId);
            if (id == null) return;
            NetworkPlayer player = GetPlayer(smallId);
            PlayerIDManager.PlayerIDs.Remove(id);
            NetworkPlayer.Players.Remove(player);
            MultiplayerHooking.PlayerLeft(id);
            if (player?.RigRefs?.RigManager != null) UnityEngine.Object.Destroy(player.RigRefs.RigManager.gameObject);
        }

        /// <summary>This client loses the server: the hook fires and the network state is gone.</summary>
        public static void Disconnect()
        {
            bool hadServer = NetworkInfo.HasServer;
            Stop();
            if (hadServer) MultiplayerHooking.Disconnected();
        }

        internal static void Stop()
        {
            foreach (NetworkPlayer player in NetworkPlayer.Players.ToArray())
                if (!player.NetworkEntity.IsOwner && player.RigRefs?.RigManager != null) UnityEngine.Object.Destroy(player.RigRefs.RigManager.gameObject);
            NetworkInfo.HasServer = false;
            NetworkPlayer.Players.Clear();
            PlayerIDManager.PlayerIDs.Clear();
            PlayerIDManager.LocalSmallID = 0;
            NetworkEntityManager.IDManager.RegisteredEntities.Clear();
            ModuleMessageManager.Handlers.Clear();
        }

        private static RigRefs References(Rig rig)
            => new RigRefs { RigManager = rig.Manager, Head = rig.Head, LeftHand = rig.LeftHand, RightHand = rig.RightHand };

        /// <summary>Registers a prop (or an NPC's MarrowEntity) as a networked prop owned by that player.</summary>
        public static NetworkEntity RegisterProp(GameObject root, byte owner)
        {
            NetworkEntity entity = NetworkEntityManager.Register(new NetworkEntity());
            entity.SetOwner(PlayerIDManager.GetPlayerID(owner));
            new NetworkProp(entity, root.GetComponent<MarrowEntity>());
            return entity;
        }

        /// <summary>Registers an NPC: its MarrowEntity as a prop and its puppet.</summary>
        public static NetworkEntity RegisterNpc(Npc npc, byte owner)
        {
            NetworkEntity entity = RegisterProp(npc.Root, owner);
            new PuppetMasterExtender(entity, npc.Puppet);
            return entity;
        }

        /// <summary>A module message from another player arrives at the registered handler of its type; false when no such handler is registered.</summary>
        public static bool Deliver(Type handlerType, byte sender, INetSerializable data)
        {
            ModuleMessageHandler handler = ModuleMessageManager.GetHandlerByType(handlerType);
            handler?.Handle(new ReceivedMessage(sender, NetSerializer.Write(data)));
            return handler != null;
        }

        /// <summary>Another player asks the server for an entity's ownership.</summary>
        public static void RequestOwnership(byte requester, NetworkEntity entity)
            => EntityOwnershipRequestMessage.Receive(requester, entity);

        /// <summary>The module messages of that handler type this client sent, read back as T.</summary>
        public static T[] Sent<T>(Type handlerType) where T : INetSerializable, new()
            => MessageRelay.Outbox.Where(m => m.Handler == handlerType).Select(m => m.Read<T>()).ToArray();

        public static RelayedMessage[] SentNative(NativeMessageTag tag) => MessageRelay.Outbox.Where(m => m.Tag == tag).ToArray();
    }
}
