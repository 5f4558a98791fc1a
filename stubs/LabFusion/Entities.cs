// Stand-in for LabFusion (BONELAB's multiplayer mod): players, network entities, their extenders and poses.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using UnityEngine;

namespace LabFusion.Player
{
    public sealed class PlayerID
    {
        internal PlayerID(byte smallId, ulong platformId) { SmallID = smallId; PlatformID = platformId; }

        public byte SmallID { get; }
        public ulong PlatformID { get; }
    }

    public static class PlayerIDManager
    {
        internal static readonly List<PlayerID> PlayerIDs = new List<PlayerID>();

        public static byte LocalSmallID { get; internal set; }

        /// <summary>The connected player with that small ID, or null.</summary>
        public static PlayerID GetPlayerID(byte smallId) => PlayerIDs.FirstOrDefault(p => p.SmallID == smallId);
    }
}

namespace LabFusion.Data
{
    /// <summary>The parts of a player's rig that others look at.</summary>
    public sealed class RigRefs
    {
        public RigManager RigManager;
        public Transform Head;
        public Hand LeftHand;
        public Hand RightHand;
    }
}

namespace LabFusion.Entities
{
    public enum EntitySource { Unknown, Player, Mod }

    public interface IEntityExtender { }

    public sealed class NetworkEntity
    {
        private readonly List<IEntityExtender> _extenders = new List<IEntityExtender>();

        public ushort ID { get; internal set; }
        public bool IsRegistered { get; internal set; }
        public PlayerID OwnerID { get; private set; }
        public bool HasOwner => OwnerID != null;
        public bool IsOwner => OwnerID != null && OwnerID.SmallID == PlayerIDManager.LocalSmallID;
        public bool IsOwnerLocked { get; private set; }

        public void SetOwner(PlayerID owner) => OwnerID = owner;
        public void RemoveOwner() => OwnerID = null;
        public void LockOwner() => IsOwnerLocked = true;
        public void UnlockOwner() => IsOwnerLocked = false;

        public void ConnectExtender(IEntityExtender extender) => _extenders.Add(extender);
        public T GetExtender<T>() where T : class, IEntityExtender => _extenders.OfType<T>().FirstOrDefault();
    }

    /// <summary>Entities by ID.</summary>
    public sealed class EntityIDList
    {
        private readonly Dictionary<ushort, NetworkEntity> _entities = new Dictionary<ushort, NetworkEntity>();

        public NetworkEntity GetEntity(ushort id) => _entities.TryGetValue(id, out NetworkEntity entity) ? entity : null;

        internal void Add(NetworkEntity entity) => _entities[entity.ID] = entity;
        internal bool Remove(ushort id) => _entities.Remove(id);
        internal void Clear() => _entities.Clear();
        internal ushort NextID() => (ushort)(_entities.Count == 0 ? 1 : _entities.Keys.Max() + 1);
    }

    public sealed class EntityIDManager
    {
        public readonly EntityIDList RegisteredEntities = new EntityIDList();
    }

    public static class NetworkEntityManager
    {
        public static readonly EntityIDManager IDManager = new EntityIDManager();

        /// <summary>Asks the server for ownership, unless the entity's owner is locked on this client; this process is the server, so the request is handled here.</summary>
        public static void TakeOwnership(NetworkEntity entity)
        {
            if (!entity.IsOwnerLocked) LabFusion.Network.EntityOwnershipRequestMessage.Receive(PlayerIDManager.LocalSmallID, entity);
        }

        /// <summary>Gives the entity an ID and records it as registered.</summary>
        public static NetworkEntity Register(NetworkEntity entity)
        {
            entity.ID = IDManager.RegisteredEntities.NextID();
            entity.IsRegistered = true;
            IDManager.RegisteredEntities.Add(entity);
            return entity;
        }

        public static void Unregister(NetworkEntity entity)
        {
            IDManager.RegisteredEntities.Remove(entity.ID);
            entity.IsRegistered = false;
        }
    }

    public sealed class NetworkEntityReference
    {
        public NetworkEntityReference(NetworkEntity entity) : this(entity.ID) { }
        public NetworkEntityReference(ushort id) { ID = id; }

        public ushort ID { get; }
    }

    /// <summary>Finds the network entity behind a game component.</summary>
    public sealed class FusionComponentCache<TComponent> where TComponent : UnityEngine.Object
    {
        private readonly Dictionary<TComponent, NetworkEntity> _entities = new Dictionary<TComponent, NetworkEntity>();

        public bool TryGet(TComponent component, out NetworkEntity entity)
        {
            entity = null;
            return component != null && _entities.TryGetValue(component, out entity) && entity != null;
        }

        public void Add(TComponent component, NetworkEntity entity) => _entities[component] = entity;
    }

    public interface IMarrowEntityExtender : IEntityExtender
    {
        public static readonly FusionComponentCache<MarrowEntity> Cache = new FusionComponentCache<MarrowEntity>();
    }

    /// <summary>A networked prop: a MarrowEntity that one player owns.</summary>
    public sealed class NetworkProp : IMarrowEntityExtender
    {
        public NetworkProp(NetworkEntity entity, MarrowEntity marrowEntity)
        {
            NetworkEntity = entity;
            MarrowEntity = marrowEntity;
            entity.ConnectExtender(this);
            IMarrowEntityExtender.Cache.Add(marrowEntity, entity);
        }

        public NetworkEntity NetworkEntity { get; }
        public MarrowEntity MarrowEntity { get; }

        /// <summary>Lets the owner's physics drive the prop again.</summary>
        public void Unfreeze() => MarrowEntity.GetComponent<Rigidbody>()?.WakeUp();
    }

    /// <summary>The health a player's client reports for them: their rig's health.</summary>
    public sealed class RigHealthBar
    {
        private readonly NetworkPlayer _player;

        internal RigHealthBar(NetworkPlayer player) { _player = player; }

        private Health RigHealth => _player.HasRig ? _player.RigRefs.RigManager.health : null;
        public float Health => RigHealth != null ? RigHealth.curr_Health : 0f;
        public float MaxHealth => RigHealth != null ? RigHealth.max_Health : 0f;
    }

    public sealed class NetworkPlayer : IEntityExtender
    {
        public static readonly List<NetworkPlayer> Players = new List<NetworkPlayer>();

        public NetworkPlayer(PlayerID playerId, LabFusion.Data.RigRefs rigRefs)
        {
            PlayerID = playerId;
            RigRefs = rigRefs;
            NetworkEntity = new NetworkEntity();
            NetworkEntity.SetOwner(playerId);
            NetworkEntity.ConnectExtender(this);
            HealthBar = new RigHealthBar(this);
        }

        public PlayerID PlayerID { get; }
        public NetworkEntity NetworkEntity { get; }
        public LabFusion.Data.RigRefs RigRefs { get; }
        public bool HasRig => RigRefs?.RigManager != null;
        public bool IsHidden { get; set; }
        public RigHealthBar HealthBar { get; }
    }

    public static class NetworkPlayerManager
    {
        public static bool TryGetPlayer(byte smallId, out NetworkPlayer player)
        {
            player = NetworkPlayer.Players.FirstOrDefault(p => p.PlayerID.SmallID == smallId);
            return player != null;
        }

        public static bool TryGetPlayer(RigManager rig, out NetworkPlayer player)
        {
            player = rig == null ? null : NetworkPlayer.Players.FirstOrDefault(p => p.RigRefs?.RigManager == rig);
            return player != null;
        }

        /// <summary>True for the rig of a player other than the local one.</summary>
        public static bool HasExternalPlayer(RigManager rig) => TryGetPlayer(rig, out NetworkPlayer player) && !player.NetworkEntity.IsOwner;
    }

    /// <summary>One body's pose within an entity's pose.</summary>
    public sealed class BodyPose
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 velocity;
        public Vector3 angularVelocity;

        public void ReadFrom(Rigidbody body)
        {
            position = body.position;
            rotation = body.rotation;
            velocity = body.velocity;
            angularVelocity = body.angularVelocity;
        }

        /// <summary>Starts prediction afresh from this pose; the stand-in predicts nothing.</summary>
        public void ResetPrediction() { }
    }

    public sealed class EntityPose
    {
        public EntityPose(int bodyCount)
        {
            Bodies = new BodyPose[bodyCount];
            for (int i = 0; i < bodyCount; i++) Bodies[i] = new BodyPose();
        }

        public BodyPose[] Bodies { get; }
    }

    public sealed class EntityPoseUpdateData : INetSerializable
    {
        public NetworkEntityReference Entity;
        public EntityPose Pose;

        public int? GetSize() => 3 + (Pose?.Bodies.Length ?? 0) * 28;

        public void Serialize(INetSerializer serializer)
        {
            ushort id = Entity?.ID ?? 0;
            byte count = (byte)(Pose?.Bodies.Length ?? 0);
            serializer.SerializeValue(ref id);
            serializer.SerializeValue(ref count);
            Entity = new NetworkEntityReference(id);
            if (serializer.IsReader) Pose = new EntityPose(count);
            // Each body writes only its position and rotation, so a reader's poses keep zero
            // velocity and angular velocity. LabFusion's own pose data also carries each body's
            // velocity and angular velocity.
            foreach (BodyPose body in Pose.Bodies)
            {
                serializer.SerializeValue(ref body.position);
                serializer.SerializeValue(ref body.rotation.x);
                serializer.SerializeValue(ref body.rotation.y);
                serializer.SerializeValue(ref body.rotation.z);
                serializer.SerializeValue(ref body.rotation.w);
            }
        }
    }
}

namespace LabFusion.Marrow.Extenders
{
    using LabFusion.Entities;
    using Il2CppSLZ.Marrow.PuppetMasta;

    /// <summary>A networked NPC's puppet.</summary>
    public sealed class PuppetMasterExtender : IEntityExtender
    {
        public static readonly FusionComponentCache<PuppetMaster> Cache = new FusionComponentCache<PuppetMaster>();

        public PuppetMasterExtender(NetworkEntity entity, PuppetMaster component)
        {
            Component = component;
            entity.ConnectExtender(this);
            Cache.Add(component, entity);
        }

        public PuppetMaster Component { get; }
    }
}

namespace LabFusion.Extensions
{
    using LabFusion.Entities;

    public static class MarrowEntityExtensions
    {
        extension(MarrowEntity entity)
        {
            /// <summary>The network entity of this MarrowEntity, or null when it is not networked.</summary>
            public NetworkEntity NetworkEntity => IMarrowEntityExtender.Cache.TryGet(entity, out NetworkEntity networkEntity) ? networkEntity : null;
        }
    }
}
