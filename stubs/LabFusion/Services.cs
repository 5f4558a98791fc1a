// Stand-in for LabFusion (BONELAB's multiplayer mod): hooks, grabbing, scene state and networked spawning.
using System;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Warehouse;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using UnityEngine;

namespace LabFusion.Utilities
{
    public static class MultiplayerHooking
    {
        public static event Action<PlayerID> OnPlayerJoined;
        public static event Action<PlayerID> OnPlayerLeft;
        public static event Action OnDisconnected;

        internal static void PlayerJoined(PlayerID id) => OnPlayerJoined?.Invoke(id);
        internal static void PlayerLeft(PlayerID id) => OnPlayerLeft?.Invoke(id);
        internal static void Disconnected() => OnDisconnected?.Invoke();
    }
}

namespace LabFusion.Grabbables
{
    public static class GrabHelper
    {
        /// <summary>Tells the other clients that the hand let go.</summary>
        public static void SendObjectDetach(Hand hand)
        {
            if (NetworkInfo.HasServer)
                MessageRelay.RelayNative<INetSerializable>(null, NativeMessageTag.ObjectDetach, CommonMessageRoutes.ReliableToOtherClients);
        }
    }
}

namespace LabFusion.Scene
{
    public static class NetworkSceneManager
    {
        /// <summary>True while a server runs in a loaded level.</summary>
        public static bool IsLevelNetworked => NetworkInfo.HasServer && LevelLoaded;

        internal static bool LevelLoaded;
    }
}

namespace LabFusion.Marrow
{
    public static class LocalAssetSpawner
    {
        public static Spawnable CreateSpawnable(string barcode) => new Spawnable { Barcode = barcode };
    }
}

namespace LabFusion.Marrow.Pool
{
    /// <summary>Marks a pooled object and the pose it was spawned with.</summary>
    public class PoolElement : MonoBehaviour
    {
        public EntityPose _mrvSpawnPose;
    }
}

namespace LabFusion.RPC
{
    public static class NetworkAssetSpawner
    {
        public struct SpawnRequestInfo
        {
            public Spawnable Spawnable;
            public Vector3 Position;
            public Quaternion Rotation;
            public bool SpawnEffect;
            public EntitySource SpawnSource;
            public Action<SpawnCallbackInfo> SpawnCallback;
        }

        public struct SpawnCallbackInfo
        {
            public GameObject Spawned;
            public NetworkEntity NetworkEntity;

            public GameObject GetGameObject() => Spawned;
            public MarrowEntity GetMarrowEntity() => Spawned != null ? Spawned.GetComponent<MarrowEntity>() : null;
        }

        public struct DespawnRequestInfo
        {
            public ushort EntityID;
            public bool DespawnEffect;
        }

        private sealed class EntityIdData : INetSerializable
        {
            public ushort ID;
            public int? GetSize() => 2;
            public void Serialize(INetSerializer serializer) => serializer.SerializeValue(ref ID);
        }

        /// <summary>Spawns the spawnable as a registered entity owned by this client, relays the spawn and calls back.</summary>
        public static void Spawn(SpawnRequestInfo info)
        {
            GameObject spawned = Spawnable.Create(info.Spawnable.Barcode);
            NetworkEntity entity = null;
            if (spawned != null)
            {
                spawned.transform.SetPositionAndRotation(info.Position, info.Rotation);
                entity = NetworkEntityManager.Register(new NetworkEntity());
                entity.SetOwner(PlayerIDManager.GetPlayerID(PlayerIDManager.LocalSmallID));
                MarrowEntity marrowEntity = spawned.GetComponent<MarrowEntity>() ?? spawned.AddComponent<MarrowEntity>();
                new NetworkProp(entity, marrowEntity);
                MessageRelay.RelayNative(new EntityIdData { ID = entity.ID }, NativeMessageTag.SpawnResponse, CommonMessageRoutes.ReliableToOtherClients);
            }
            info.SpawnCallback?.Invoke(new SpawnCallbackInfo { Spawned = spawned, NetworkEntity = entity });
        }

        /// <summary>Unregisters the entity, relays the despawn and returns its object to the pool.</summary>
        public static void Despawn(DespawnRequestInfo info)
        {
            NetworkEntity entity = NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(info.EntityID);
            if (entity == null) return;
            NetworkEntityManager.Unregister(entity);
            MessageRelay.RelayNative(new EntityIdData { ID = info.EntityID }, NativeMessageTag.DespawnResponse, CommonMessageRoutes.ReliableToOtherClients);
            GameObject spawned = entity.GetExtender<NetworkProp>()?.MarrowEntity?.gameObject;
            if (spawned != null) spawned.SetActive(false);
        }
    }
}

namespace LabFusion.Preferences
{
    // The mod imports this namespace and calls nothing in it.
    public static class FusionPreferences { }
}

namespace LabFusion.Preferences.Client
{
    // The mod imports this namespace and calls nothing in it.
    public static class ClientSettings { }
}

namespace LabFusion.SDK.Achievements
{
    // The mod imports this namespace and calls nothing in it.
    public static class AchievementManager { }
}

namespace LabFusion.Senders
{
    // The mod imports this namespace and calls nothing in it.
    public static class PlayerSender { }
}
