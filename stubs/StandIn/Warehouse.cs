// Stand-in driver (the game's warehouse): the crates' prefabs that spawning finds by barcode.
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.VFX;
using UnityEngine;

namespace StandIn
{
    public static class Warehouse
    {
        public const string AuraGlow = "SLZ.BONELAB.Content.VFX.AuraGlow";

        /// <summary>Puts the AuraGlow crate in the warehouse: an inactive pooled prefab with its highlight effect and one body.</summary>
        public static GameObject AddAuraGlow()
        {
            var prefab = new GameObject("AuraGlow");
            prefab.SetActive(false);
            Object.DontDestroyOnLoad(prefab);
            prefab.AddComponent<MarrowEntity>();
            prefab.AddComponent<Poolee>();
            prefab.AddComponent<VFX_AuraHighlight>();
            prefab.AddComponent<MarrowBody>()._defaultRigidbodyInfo = new RigidbodyInfo();
            prefab.AddComponent<Rigidbody>();
            Spawnable.Prefabs[AuraGlow] = prefab;
            return prefab;
        }

        /// <summary>Empties the warehouse, as a fresh start of the game finds it before any crate is added.</summary>
        internal static void Clear() => Spawnable.Prefabs.Clear();
    }
}
