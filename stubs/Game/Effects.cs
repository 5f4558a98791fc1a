// Stand-in for the game (BONELAB's Il2CppSLZ pools, effects and warehouse): pooled objects and the aura effect.
using UnityEngine;

namespace Il2CppSLZ.Marrow.Pool
{
    /// <summary>An object that belongs to a pool; despawning returns it there, inactive.</summary>
    public class Poolee : MonoBehaviour
    {
        public void Despawn() => gameObject.SetActive(false);
    }

    public class DespawnDelay : MonoBehaviour
    {
        public float secondsUntilDisable = 5f;
    }
}

namespace Il2CppSLZ.VFX
{
    public class VFX_AuraHighlight : MonoBehaviour
    {
        public bool pingpong = true;
        public bool canHighlight;
        public GameObject fx_flare, fx_haze, fx_particles;
    }
}

namespace Il2CppSLZ.Marrow.Warehouse
{
    /// <summary>What a crate spawns, named by its barcode.</summary>
    public class Spawnable
    {
        /// <summary>The warehouse: the prefab behind each barcode; the stand-in driver fills it.</summary>
        public static readonly System.Collections.Generic.Dictionary<string, GameObject> Prefabs = new System.Collections.Generic.Dictionary<string, GameObject>();

        public string Barcode;

        /// <summary>A new active copy of the barcode's prefab, or null for an unknown barcode.</summary>
        public static GameObject Create(string barcode)
        {
            if (!Prefabs.TryGetValue(barcode, out GameObject prefab)) return null;
            GameObject spawned = Object.Instantiate(prefab, null);
            spawned.name = barcode;
            spawned.SetActive(true);
            return spawned;
        }
    }
}

namespace Il2CppSLZ.Marrow.Audio
{
    // The mod imports this namespace and calls nothing in it.
    public static class Audio3dManager { }
}

namespace Il2CppSLZ.Marrow.Extensions
{
    // The mod imports this namespace and calls nothing in it.
    public static class ComponentExtensions { }
}

namespace Il2CppSLZ.Marrow.Utilities
{
    // The mod imports this namespace and calls nothing in it.
    public static class MarrowGame { }
}

namespace Il2CppSLZ.Rig
{
    // The mod imports this namespace and calls nothing in it.
    public static class RigNamespace { }
}
