// Stand-in for UnityEngine (Unity engine): renderers, materials, lights, text, particles, animators and resources; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Unity's Shader.Find gives null for a name that matches no shader, but this stub gives null
    /// only for a null or empty name.
    /// </summary>
    public sealed class Shader : Object
    {
        /// <summary>Any non-empty name gives a shader.</summary>
        public static Shader Find(string name) => string.IsNullOrEmpty(name) ? null : new Shader { name = name };
    }

    public sealed class Material : Object
    {
        private static readonly string[] CommonProperties = { "_Color", "_BaseColor", "_EmissionColor", "_Surface", "_SrcBlend", "_DstBlend", "_ZWrite" };
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source) : this(source.shader)
        {
            foreach (var pair in source._colors) _colors[pair.Key] = pair.Value;
            foreach (var pair in source._floats) _floats[pair.Key] = pair.Value;
            _keywords.UnionWith(source._keywords);
            renderQueue = source.renderQueue;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        /// <summary>
        /// The listed names count as present on every material here, whatever its shader, while
        /// Unity answers from the material's shader.
        /// </summary>
        public bool HasProperty(string property) => CommonProperties.Contains(property) || _colors.ContainsKey(property) || _floats.ContainsKey(property);
        public void SetColor(string property, Color value) => _colors[property] = value;
        public Color GetColor(string property) => _colors.TryGetValue(property, out Color value) ? value : Color.white;
        public void SetFloat(string property, float value) => _floats[property] = value;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> Colors = new Dictionary<string, Color>();

        public void SetColor(string name, Color value) => Colors[name] = value;
        public Color GetColor(string name) => Colors.TryGetValue(name, out Color value) ? value : default;
    }

    public sealed class Mesh : Object
    {
        public int vertexCount { get; set; }
    }

    public class Renderer : Component
    {
        private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
        private Material _material;
        private bool _enabled = true;

        public bool enabled { get => _enabled; set => _enabled = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material sharedMaterial { get => _material; set => _material = value; }

        /// <summary>The first read gives this renderer its own copy of the shared material.</summary>
        public Material material
        {
            get
            {
                if (_material == null || !_ownsMaterial)
                {
                    _material = _material == null ? new Material(Shader.Find("Standard")) : new Material(_material);
                    _ownsMaterial = true;
                }
                return _material;
            }
            set { _material = value; _ownsMaterial = true; }
        }
        private bool _ownsMaterial;

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Colors.Clear();
            foreach (var pair in _block.Colors) properties.Colors[pair.Key] = pair.Value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            _block.Colors.Clear();
            foreach (var pair in properties.Colors) _block.Colors[pair.Key] = pair.Value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        /// <summary>Copies the current pose of the shared mesh into the given mesh.</summary>
        public void BakeMesh(Mesh mesh, bool useScale) => mesh.vertexCount = sharedMesh != null ? sharedMesh.vertexCount : 0;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
    }

    public sealed class Font : Object
    {
        public Material material { get; set; } = new Material(Shader.Find("GUI/Text Shader"));
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextAlignment { Left, Center, Right }

    [RequireComponent(typeof(MeshRenderer))]
    public class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }

    public class ParticleSystem : Component
    {
        private ParticleSystemSimulationSpace _simulationSpace = ParticleSystemSimulationSpace.World;
        private bool _loop;

        public bool isPlaying { get; private set; }
        public MainModule main => new MainModule(this);

        /// <summary>
        /// withChildren is ignored here, while Unity also starts child particle systems when it is
        /// true.
        /// </summary>
        public void Play(bool withChildren) => isPlaying = true;
        /// <summary>
        /// Both options are ignored and isPlaying turns false at once, while Unity also stops child
        /// systems when asked and clears live particles for StopEmittingAndClear.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => isPlaying = false;

        /// <summary>Writes through to its particle system, as Unity's module structs do.</summary>
        public struct MainModule
        {
            private readonly ParticleSystem _system;
            internal MainModule(ParticleSystem system) { _system = system; }

            public ParticleSystemSimulationSpace simulationSpace { get => _system._simulationSpace; set => _system._simulationSpace = value; }
            public bool loop { get => _system._loop; set => _system._loop = value; }
        }
    }

    public static class Resources
    {
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            // Makes a new empty object of the type on each call, named after the path, where Unity
            // returns the built-in asset found there.
            var resource = (T)Activator.CreateInstance(typeof(T), true);
            resource.name = path;
            return resource;
        }

        /// <summary>Every live object of the type, active or not.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
            => Engine.Live.OfType<T>().Where(o => !o.Destroyed).ToArray();
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public class VolumeComponent : ScriptableObject
    {
        public bool active { get; set; } = true;
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public readonly List<VolumeComponent> components = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent, new()
        {
            // The overrides argument is ignored, while in Unity true turns on the override state
            // of every parameter of the new component.
            var component = new T();
            components.Add(component);
            return component;
        }
    }

    public class ClampedFloatParameter
    {
        public ClampedFloatParameter(float value, float min, float max) { this.value = value; this.min = min; this.max = max; }

        public bool overrideState { get; set; }
        public float min { get; }
        public float max { get; }
        private float _value;
        public float value { get => _value; set => _value = Mathf.Clamp(value, min, max); }
    }

    /// <summary>A post-processing volume; here it only keeps its settings.</summary>
    public class Volume : MonoBehaviour
    {
        public bool isGlobal { get; set; }
        public float priority { get; set; }
        public float weight { get; set; } = 1f;
        public VolumeProfile sharedProfile { get; set; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public sealed class ColorAdjustments : VolumeComponent
    {
        public readonly ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }
}

namespace UnityEngine.SceneManagement
{
    // The mod imports this namespace and calls nothing in it.
    public static class SceneManager { }
}
